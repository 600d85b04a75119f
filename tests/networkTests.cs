/*
 * The network install in quiet mode against the download hosts' stand-in, with http_proxy pointing
 * the catalog addresses at it: probing and ranking, redirects, resuming, and the length and
 * SHA-256 checks.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// Starts the local download host with no rate limit and runs the program in quiet mode with
/// http_proxy at the host's proxy port. Each test then checks the exit code, standard error, the
/// host's request lines and the program's download log. The served file never has the pinned
/// digest, so every run ends with exit code 1, and the tests check the path the run took to get
/// there: probing, redirects, resuming a part file, and the length and digest rejections.
/// </summary>
public class networkTests {
    [Fact]
    public void triesEveryRouteAndRejectsTheArchiveByItsDigest() {
        using (downloadHostRun host = new downloadHostRun(0)) {
            File.Copy(testSupport.archiveFile, Path.Combine(host.folder, "bun-windows-x64.zip"));
            programRun run = new programRun().start(host.proxy, programRun.binArgument, "--quiet");
            Assert.Equal(1, run.exitCode);
            string[] errors = run.errorLines;
            // Every source must fail through the proxy on the digest, and its direct mode must end
            // in an error line.
            foreach (string source in runtimeConfig.sourceNames) {
                Assert.Contains(source + " / 系统代理：下载包 SHA-256 不匹配，已丢弃损坏内容。", errors);
                Assert.Contains(errors, delegate(string line) { return line.StartsWith(source + " / 直连：Error: "); });
            }
            // A probe asks for the first 32768 bytes, since HTTP ranges include both ends.
            Assert.Contains(host.seen, delegate(string line) { return line.EndsWith("; range=bytes=0-32767"); });
            // The host answers github.com with a 302 to this host name, so this line shows the
            // redirect was followed.
            Assert.Contains("GET /oven-sh/bun/releases/download/bun-v1.4.4/bun-windows-x64.zip HTTP/1.1; host=release-assets.githubusercontent.com; range=", host.seen);
            Assert.Contains("GET /binaries/bun/bun-v1.4.4/bun-windows-x64.zip HTTP/1.1; host=cdn.npmmirror.com; range=", host.seen);
            // A download rejected by its digest must not leave a part file to resume from.
            Assert.Empty(Directory.GetFiles(run.cache, "*.part"));
            Assert.Contains("probe stage start; routes=8;", run.log);
            Assert.Contains("probe stage complete;", run.log);
            Assert.Contains("route attempt; route=GitHub 官方源 / 系统代理; offset=0", run.log);
        }
    }

    [Fact]
    public void resumesAPartFileThenRetriesTheRouteFromZeroAfterTheMismatch() {
        using (downloadHostRun host = new downloadHostRun(0)) {
            File.Copy(testSupport.archiveFile, Path.Combine(host.folder, "bun-windows-x64.zip"));
            programRun run = new programRun();
            // A part file holding the first 1,000,000 bytes is in the cache before the run starts.
            testSupport.copyStart(testSupport.archiveFile, Path.Combine(run.cache, "bun.zip.part"), 1000000);
            run.start(host.proxy, programRun.binArgument, "--quiet");
            Assert.Equal(1, run.exitCode);
            // The first request that is not a probe must resume at the part file's length, with an
            // open end.
            string download = Array.Find(host.seen, delegate(string line) { return line.StartsWith("GET ") && !line.EndsWith("range=bytes=0-32767"); });
            Assert.EndsWith("; range=bytes=1000000-", download);
            Assert.Contains("resumed content checksum mismatch; retrying current route from zero", run.log);
        }
    }

    [Fact]
    public void rejectsAFileOfAnotherLengthAndRestartsAPartFileLongerThanIt() {
        using (downloadHostRun host = new downloadHostRun(0)) {
            // The host serves only 40,000 bytes, so probes fail on length, and the 50,000-byte
            // part file is longer than the file itself.
            testSupport.copyStart(testSupport.archiveFile, Path.Combine(host.folder, "bun-windows-x64.zip"), 40000);
            programRun run = new programRun();
            testSupport.copyStart(testSupport.archiveFile, Path.Combine(run.cache, "bun.zip.part"), 50000);
            run.start(host.proxy, programRun.binArgument, "--quiet");
            Assert.Equal(1, run.exitCode);
            Assert.Contains("probe failed; route=国内镜像（npmmirror） / 系统代理; sample=1; type=InvalidDataException", run.log);
            // The host answers a start at or past the file's length with 416, which the program
            // treats as a rejected range and restarts from zero.
            Assert.Contains(host.seen, delegate(string line) { return line.EndsWith("; range=bytes=50000-"); });
            Assert.Contains("range rejected; restarting from zero", run.log);
            Assert.Contains("国内镜像（npmmirror） / 系统代理：下载包长度与锁定版本不匹配。", run.errorLines);
            Assert.Empty(Directory.GetFiles(run.cache, "*.part"));
        }
    }
}
