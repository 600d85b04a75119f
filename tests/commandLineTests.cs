/*
 * The command line and the local jobs: the argument check, the install from the per-user cache,
 * the already verified target, the symbolic-link rule, and the extraction rules.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

/// <summary>
/// Runs the built program as a child process in a fresh scratch HOME and checks its exit code,
/// standard error lines and download log for the argument check, the install from the per-user
/// cache, an already verified target and a bin folder reached through a symbolic link. The
/// extraction rules are checked differently: the window's private extractRuntime is called through
/// reflection, because a run only reaches it after a digest check that the test data's archive
/// fails. Each case builds its own programRun, so no test sees another's cache or target.
/// </summary>
public class commandLineTests {
    [Theory]
    [InlineData(@"app\bin", "需要应用 bin 目录的本机绝对路径。")]
    [InlineData(@"C:\", "应用 bin 目录不存在或目标路径无效。")]
    [InlineData(@"C:\missing\bin", "应用 bin 目录不存在或目标路径无效。")]
    public void rejectsAFolderThatIsNotAnExistingAppFolder(string folder, string message) {
        // Each row must end with exit code 1 and its message as one of the standard error lines.
        // The relative path gets the absolute-path message, while the drive root and the missing
        // folder share the invalid-target one.
        programRun run = new programRun().start(null, folder, "--quiet");
        Assert.Equal(1, run.exitCode);
        Assert.Contains(message, run.errorLines);
    }

    [Fact]
    public void installsFromTheCacheOverAWrongTarget() {
        programRun run = new programRun();
        Directory.CreateDirectory(run.cache);
        // With the pinned binary already in the cache, the run can finish with no network, and no
        // proxy is passed.
        File.Copy(testSupport.runtimeFile, Path.Combine(run.cache, "bun.exe"));
        // The wrong target must be replaced rather than accepted, so the digest check after the
        // run shows the copy came from the cache.
        File.WriteAllText(run.target, "not the runtime");
        run.start(null, programRun.binArgument, "--quiet");
        Assert.Equal(0, run.exitCode);
        Assert.Equal(runtimeConfig.binaryDigest, testSupport.sha256(run.target));
        Assert.Contains("verified runtime cache hit", run.log);
        Assert.Contains("runtime ready; target=", run.log);
    }

    [Fact]
    public void leavesAVerifiedTargetWithoutTouchingTheCache() {
        programRun run = new programRun();
        // The target already holds the pinned binary, so the run must end with 0 without creating
        // the per-user data folder at all. The check is on the folder above the cache, so any
        // write under it fails the test.
        File.Copy(testSupport.runtimeFile, run.target);
        run.start(null, programRun.binArgument, "--quiet");
        Assert.Equal(0, run.exitCode);
        Assert.False(Directory.Exists(Path.Combine(run.home, ".local", "share", "local.ralvolix.desktop")));
    }

    [Fact]
    public void refusesABinFolderReachedThroughASymbolicLink() {
        programRun run = new programRun();
        string real = Path.Combine(run.work, "real");
        Directory.CreateDirectory(real);
        // The empty bin folder is removed first, because ln -s given an existing directory puts
        // the link inside it instead of at that path.
        Directory.Delete(run.binFolder);
        using (Process link = Process.Start("ln", "-s '" + real + "' '" + run.binFolder + "'")) {
            link.WaitForExit();
        }
        run.start(null, programRun.binArgument, "--quiet");
        Assert.Equal(1, run.exitCode);
        Assert.Contains(run.errorLines, delegate(string line) { return line.StartsWith("运行时路径不能经过符号链接或目录联接："); });
        // Nothing may be written through the link into the real folder.
        Assert.False(File.Exists(Path.Combine(real, "bun.exe")));
    }

    /// <summary>
    /// extractRuntime runs only after the pinned archive's SHA-256 check, which no archive that can
    /// be had here passes, so it is called on the real window by reflection: on the test data's
    /// archive, then on archives whose entries hold zeros of the given length.
    /// </summary>
    [Fact]
    public void extractsTheOneRuntimeEntryAndRejectsOtherArchives() {
        string folder = testSupport.scratch();
        string destination = Path.Combine(folder, "bun.exe");
        using (downloadWindow window = new downloadWindow(folder, true)) {
            Directory.CreateDirectory(testSupport.cacheFolder(testSupport.runHome));
            MethodInfo extract = typeof(downloadWindow).GetMethod("extractRuntime", BindingFlags.Instance | BindingFlags.NonPublic);
            // Builds an archive whose entries hold length zero bytes, written in chunks of 1 MiB.
            // For 115281496 that is 109 full chunks and then 986712 bytes. Reflection wraps the
            // method's exception in TargetInvocationException, so the inner exception's type and
            // message are what get checked.
            Func<long, string[], string> rejection = delegate(long length, string[] entries) {
                string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
                    foreach (string entry in entries) {
                        using (Stream stream = zip.CreateEntry(entry).Open()) {
                            byte[] zeros = new byte[1 << 20];
                            for (long left = length; left > 0; left -= zeros.Length) {
                                stream.Write(zeros, 0, (int)Math.Min(zeros.Length, left));
                            }
                        }
                    }
                }
                TargetInvocationException error = Assert.Throws<TargetInvocationException>(delegate { extract.Invoke(window, new object[] { path, destination }); });
                Assert.IsType<InvalidDataException>(error.InnerException);
                return error.InnerException.Message;
            };

            // The test data's archive holds the runtime entry, so extraction must succeed and
            // produce the pinned digest.
            extract.Invoke(window, new object[] { testSupport.archiveFile, destination });
            Assert.Equal(runtimeConfig.binaryDigest, testSupport.sha256(destination));
            // Deleting the result lets the last assertion show that no rejected archive leaves a
            // file behind.
            File.Delete(destination);
            Assert.Equal("ZIP 中存在越界路径。", rejection(1, new[] { "bun-windows-x64/../bun.exe" }));
            // Two entries share the runtime's name.
            Assert.Equal("ZIP 中的 Bun 文件不匹配。", rejection(115281496, new[] { "bun-windows-x64/bun.exe", "bun-windows-x64/bun.exe" }));
            Assert.Equal("ZIP 中没有找到 bun-windows-x64/bun.exe。", rejection(1, new[] { "bun-windows-x64/node.exe" }));
            Assert.False(File.Exists(destination));
        }
    }
}
