/*
 * Holds the pinned runtime package's download settings and validates the command line before
 * handing a bin folder to downloadWindow. Main accepts one argument, or two when the second is
 * --quiet. In quiet mode it returns runQuiet's result and writes errors to standard error.
 * Otherwise it runs the window and returns its exitCode, showing errors in a message box. Any
 * exception gives exit code 1.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class runtimeConfig {
    internal const string version = "1.4.4";
    internal const string architecture = "x64";
    internal const string officialAddress = "https://github.com/oven-sh/bun/releases/download/bun-v1.4.4/bun-windows-x64.zip";
    internal const string mirrorAddress = "https://cdn.npmmirror.com/binaries/bun/bun-v1.4.4/bun-windows-x64.zip";
    internal const string archiveDigest = "cd2c0fccc78f3ede1f50ca827a15f063eda13d4d150a3d0674f4f6e323d864a5";
    internal const string binaryDigest = "cb1d8e6564e655e49d30cead359750a1cbbd12f42651caa4b62244d7bd93c244";
    internal const string archiveMember = "bun-windows-x64/bun.exe";
    internal const long archiveSize = 54731706L;
    internal const long binarySize = 115281496L;
    internal static readonly string[] sourceNames = new string[] {
        "国内镜像（npmmirror）",
        "CNPM 备用线路",
        "GitHub 官方源",
        "SourceForge 镜像"
    };
    /// <summary>
    /// Entries pair by index with sourceNames, so both arrays must keep the same length and order.
    /// </summary>
    internal static readonly string[] sourceAddresses = new string[] {
        mirrorAddress,
        "https://r.cnpmjs.org/-/binary/bun/bun-v1.4.4/bun-windows-x64.zip",
        officialAddress,
        "https://downloads.sourceforge.net/project/bun.mirror/bun-v1.4.4/bun-windows-x64.zip"
    };
}

internal static class runtimeDownloader {
    [STAThread]
    static int Main(string[] args) {
        // --quiet counts only as the second of exactly two arguments; any other count fails the
        // check below.
        bool quiet = args.Length == 2 && args[1] == "--quiet";
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // The pattern accepts "C:\x" or "D:/x" but rejects drive-relative "C:x" and UNC paths
            // such as "\\server\share".
            if ((args.Length != 1 && !quiet) || !Regex.IsMatch(args[0], @"^[a-zA-Z]:[\\/]") ||
                args[0].IndexOfAny(new[] { '\r', '\n', '"', '\0' }) >= 0) {
                throw new ArgumentException("需要应用 bin 目录的本机绝对路径。");
            }
            // Trimming turns a drive root "C:\" into "C:", so the length check rejects roots,
            // while "C:\app\bin\" becomes "C:\app\bin".
            var root = Path.GetFullPath(args[0]).TrimEnd('\\', '/');
            if (root.Length <= 3 || !Directory.Exists(root)) {
                throw new ArgumentException("应用 bin 目录不存在或目标路径无效。");
            }
            // The using block disposes the window once either mode returns.
            using (var form = new downloadWindow(root, quiet)) {
                if (quiet) {
                    return form.runQuiet();
                }
                Application.Run(form);
                return form.exitCode;
            }
        } catch (Exception error) {
            if (quiet) {
                Console.Error.WriteLine(error.Message);
            } else {
                MessageBox.Show(error.Message,
                    "必要运行时下载",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
