/*
 * What the tests share: scratch folders, the program started as a user starts it (a child process
 * under mono, with HOME at a scratch folder), and the download hosts' stand-in. tests/run.sh gives
 * the test data folder in RUNTIME_TEST_DATA and trusts the stand-in's CA in the run's HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class testSupport {
    internal static readonly string testData = Environment.GetEnvironmentVariable("RUNTIME_TEST_DATA");
    /// <summary>
    /// The npm registry's bun.exe, which has the pinned size and SHA-256.
    /// </summary>
    internal static readonly string runtimeFile = Path.Combine(testData, "bun.exe");
    /// <summary>
    /// The closest archive that can be made here: the pinned length, another SHA-256.
    /// </summary>
    internal static readonly string archiveFile = Path.Combine(testData, "bun-windows-x64.zip");
    internal static readonly string runHome = Environment.GetEnvironmentVariable("HOME");
    /// <summary>
    /// The build output, which holds the program and the stand-in beside the tests.
    /// </summary>
    internal static readonly string binaries = Path.GetDirectoryName(typeof(testSupport).Assembly.Location);

    internal static string scratch() {
        string path = Path.Combine(runHome, "scratch", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string cacheFolder(string home) {
        return Path.Combine(home, ".local", "share", "local.ralvolix.desktop", "runtime", "bun", "1.4.4", "windowsx64");
    }

    internal static string sha256(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Copies the first length bytes of a file, for part files and wrong-length archives.
    /// </summary>
    internal static void copyStart(string source, string destination, int length) {
        byte[] bytes = new byte[length];
        using (FileStream stream = File.OpenRead(source)) {
            stream.Read(bytes, 0, length);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        File.WriteAllBytes(destination, bytes);
    }
}

/// <summary>
/// One start of the built program in a fresh scratch HOME and working folder, with the bin folder
/// C:\app\bin created there as a folder of that literal name.
/// </summary>
internal sealed class programRun {
    internal const string binArgument = @"C:\app\bin";
    internal readonly string home;
    internal readonly string work;
    internal readonly string binFolder;
    internal int exitCode;
    /// <summary>
    /// Standard error by lines; the program's messages join their lines with CR LF.
    /// </summary>
    internal string[] errorLines;

    internal programRun() {
        string root = testSupport.scratch();
        home = Path.Combine(root, "home");
        work = Path.Combine(root, "work");
        binFolder = Path.Combine(work, binArgument);
        Directory.CreateDirectory(binFolder);
        // Mono keeps its trusted certificates under HOME, so the stand-in's CA goes along.
        string trust = Path.Combine(testSupport.runHome, ".config", ".mono");
        foreach (string file in Directory.GetFiles(trust, "*", SearchOption.AllDirectories)) {
            string copy = Path.Combine(home, ".config", ".mono", file.Substring(trust.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    internal string cache { get { return testSupport.cacheFolder(home); } }
    internal string log { get { return File.ReadAllText(Path.Combine(cache, "download.log")); } }
    internal string target { get { return Path.Combine(binFolder, "bun.exe"); } }

    /// <summary>
    /// Runs the program with these arguments and http_proxy set or removed. Mono splits the command
    /// line as a shell does, so single quotes keep the backslashes.
    /// </summary>
    internal programRun start(string proxy, params string[] arguments) {
        ProcessStartInfo info = new ProcessStartInfo("mono", "'" + Path.Combine(testSupport.binaries, "runtimeDownloader.exe") + "' '" + String.Join("' '", arguments) + "'") {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = work
        };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables.Remove("http_proxy");
        if (proxy != null) {
            info.EnvironmentVariables["http_proxy"] = proxy;
        }
        using (Process process = Process.Start(info)) {
            process.StandardOutput.ReadToEndAsync();
            Task<string> errorText = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(600000)) {
                process.Kill();
                throw new TimeoutException("the program didn't end within 10 minutes");
            }
            exitCode = process.ExitCode;
            errorLines = errorText.Result.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }
        return this;
    }
}

/// <summary>
/// The download hosts' stand-in from stubs/, serving a folder on free ports of this machine.
/// </summary>
internal sealed class downloadHostRun : IDisposable {
    internal readonly string folder = testSupport.scratch();
    private readonly Process process;
    private readonly List<string> lines = new List<string>();
    internal readonly int httpsPort;
    internal readonly string proxy;

    internal downloadHostRun(long bytesPerSecond) {
        process = Process.Start(new ProcessStartInfo("mono",
            "\"" + Path.Combine(testSupport.binaries, "downloadHost.exe") + "\" \"" + folder + "\" \"" +
            Path.Combine(testSupport.runHome, "certificates", "server.pfx") + "\" 0 0 " + bytesPerSecond) {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        new Thread(delegate() {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null) {
                lock (lines) {
                    lines.Add(line);
                }
            }
        }) { IsBackground = true }.Start();
        Match ports = Regex.Match(waitFor("^listening;"), @"https=(\d+); proxy=(\d+)");
        httpsPort = Int32.Parse(ports.Groups[1].Value);
        proxy = "http://127.0.0.1:" + ports.Groups[2].Value;
    }

    /// <summary>
    /// The request lines seen so far, one per request or tunnel.
    /// </summary>
    internal string[] seen {
        get {
            lock (lines) {
                return lines.ToArray();
            }
        }
    }

    /// <summary>
    /// Waits up to a minute for an output line that matches the pattern, and returns it.
    /// </summary>
    internal string waitFor(string pattern) {
        Stopwatch timer = Stopwatch.StartNew();
        while (timer.Elapsed.TotalSeconds < 60) {
            string found = Array.Find(seen, delegate(string line) { return Regex.IsMatch(line, pattern); });
            if (found != null) {
                return found;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("the stand-in never saw: " + pattern);
    }

    public void Dispose() {
        process.Kill();
        process.Dispose();
    }
}
