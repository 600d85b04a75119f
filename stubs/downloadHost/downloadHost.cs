/*
 * Stand-in for the download hosts that runtimeDownloader talks to (the npmmirror CDN, CNPM, GitHub
 * releases with its release-assets redirect, SourceForge), which can't be reached here. It serves
 * the files of one folder over HTTPS on 127.0.0.1 by the last segment of the request path, with
 * byte ranges, and runs an HTTP proxy on a second port that tunnels CONNECT to that HTTPS port, so
 * http_proxy can point the catalog addresses at this machine. Each request line is written to the
 * output with its Host and Range.
 *
 *   mono downloadHost.exe <folder> <server.pfx> <httpsPort> <proxyPort> [bytesPerSecond]
 *   mono downloadHost.exe --archive <bun.exe> <folder>
 *
 * Port 0 takes a free port; the chosen ports are printed first. The second form writes the
 * closest archive to the pinned one that can be made here: bun-windows-x64.zip holding bun.exe
 * as bun-windows-x64/bun.exe, padded with a ZIP comment to the pinned length.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class downloadHost {
    private const long archiveSize = 54731706L;
    private static string folder;
    private static X509Certificate2 certificate;
    private static int httpsPort;
    private static long bytesPerSecond;

    static int Main(string[] args) {
        if (args.Length == 3 && args[0] == "--archive") {
            return writeArchive(args[1], Path.Combine(args[2], "bun-windows-x64.zip"));
        }
        if (args.Length < 4) {
            Console.Error.WriteLine("usage: downloadHost.exe <folder> <server.pfx> <httpsPort> <proxyPort> [bytesPerSecond]");
            return 1;
        }
        folder = args[0];
        certificate = new X509Certificate2(args[1], "");
        bytesPerSecond = args.Length > 4 ? Int64.Parse(args[4]) : 0;
        TcpListener https = new TcpListener(IPAddress.Loopback, Int32.Parse(args[2]));
        TcpListener proxy = new TcpListener(IPAddress.Loopback, Int32.Parse(args[3]));
        https.Start();
        proxy.Start();
        httpsPort = ((IPEndPoint)https.LocalEndpoint).Port;
        Console.WriteLine("listening; https=" + httpsPort + "; proxy=" + ((IPEndPoint)proxy.LocalEndpoint).Port);
        new Thread(delegate() { accept(proxy, tunnel); }) { IsBackground = true }.Start();
        accept(https, serve);
        return 0;
    }

    private static int writeArchive(string binary, string archive) {
        File.Delete(archive);
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create)) {
            zip.CreateEntryFromFile(binary, "bun-windows-x64/bun.exe");
        }
        byte[] end = new byte[22];
        long padding;
        using (FileStream stream = new FileStream(archive, FileMode.Open, FileAccess.ReadWrite)) {
            padding = archiveSize - stream.Length;
            if (padding < 0 || padding > 65535) {
                Console.Error.WriteLine("the archive is " + stream.Length + " bytes and can't be padded to " + archiveSize);
                return 1;
            }
            // The end-of-central-directory record closes the file; its last field is the comment
            // length, and the comment follows it.
            stream.Seek(-22, SeekOrigin.End);
            stream.Read(end, 0, 22);
            if (BitConverter.ToUInt32(end, 0) != 0x06054b50) {
                Console.Error.WriteLine("the archive doesn't end with an end-of-central-directory record");
                return 1;
            }
            stream.Seek(-2, SeekOrigin.End);
            stream.Write(BitConverter.GetBytes((ushort)padding), 0, 2);
            stream.Seek(0, SeekOrigin.End);
            stream.Write(new byte[padding], 0, (int)padding);
        }
        Console.WriteLine(archive + ": " + archiveSize + " bytes, comment " + padding + " bytes");
        return 0;
    }

    private static void accept(TcpListener listener, Action<TcpClient> handle) {
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(delegate() {
                try {
                    using (client) {
                        handle(client);
                    }
                } catch (Exception) {
                    // A client that aborts, as the probes do, ends only its own connection.
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Reads the request line and headers up to the empty line, byte by byte so nothing after them
    /// is consumed.
    /// </summary>
    private static string[] readHead(Stream stream) {
        StringBuilder head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) {
            int value = stream.ReadByte();
            if (value < 0) {
                throw new IOException("connection closed before the request ended");
            }
            head.Append((char)value);
        }
        return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static string header(string[] head, string name) {
        foreach (string line in head) {
            if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) {
                return line.Substring(name.Length + 1).Trim();
            }
        }
        return "";
    }

    private static void tunnel(TcpClient client) {
        NetworkStream stream = client.GetStream();
        string[] head = readHead(stream);
        Console.WriteLine(head[0]);
        if (!head[0].StartsWith("CONNECT ")) {
            write(stream, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            return;
        }
        using (TcpClient server = new TcpClient()) {
            server.Connect(IPAddress.Loopback, httpsPort);
            write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
            NetworkStream upstream = server.GetStream();
            Thread back = new Thread(delegate() { pump(upstream, stream, client.Client); }) { IsBackground = true };
            back.Start();
            pump(stream, upstream, server.Client);
            back.Join();
        }
    }

    /// <summary>
    /// Copies one direction of a tunnel and then passes the end of the data on to the other side.
    /// </summary>
    private static void pump(NetworkStream source, NetworkStream destination, Socket destinationSocket) {
        try {
            source.CopyTo(destination);
        } catch (IOException) {
        } catch (ObjectDisposedException) {
        }
        try {
            destinationSocket.Shutdown(SocketShutdown.Send);
        } catch (SocketException) {
        } catch (ObjectDisposedException) {
        }
    }

    private static void write(Stream stream, string text) {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    private static void serve(TcpClient client) {
        using (SslStream stream = new SslStream(client.GetStream())) {
            stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            string[] head = readHead(stream);
            string host = header(head, "Host").Split(':')[0];
            string range = header(head, "Range");
            Console.WriteLine(head[0] + "; host=" + host + "; range=" + range);
            string path = head[0].Split(' ')[1].Split('?')[0];
            if (host == "github.com") {
                write(stream, "HTTP/1.1 302 Found\r\nLocation: https://release-assets.githubusercontent.com" + path + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            string file = Path.Combine(folder, path.Substring(path.LastIndexOf('/') + 1));
            if (!File.Exists(file)) {
                write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            using (FileStream content = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                long total = content.Length;
                long first = 0;
                long last = total - 1;
                Match match = Regex.Match(range, @"^bytes=(\d+)-(\d*)$");
                if (match.Success) {
                    first = Int64.Parse(match.Groups[1].Value);
                    if (first >= total) {
                        write(stream, "HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */" + total + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    if (match.Groups[2].Value.Length > 0) {
                        last = Math.Min(last, Int64.Parse(match.Groups[2].Value));
                    }
                    write(stream, "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + first + "-" + last + "/" + total + "\r\n");
                } else {
                    write(stream, "HTTP/1.1 200 OK\r\n");
                }
                write(stream, "Content-Type: application/zip\r\nContent-Length: " + (last - first + 1) + "\r\nConnection: close\r\n\r\n");
                content.Seek(first, SeekOrigin.Begin);
                byte[] buffer = new byte[16384];
                long left = last - first + 1;
                long sent = 0;
                Stopwatch timer = Stopwatch.StartNew();
                while (left > 0) {
                    int read = content.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    stream.Write(buffer, 0, read);
                    left -= read;
                    sent += read;
                    // With a rate limit, waits until the bytes sent so far fit into the time spent.
                    if (bytesPerSecond > 0) {
                        long due = sent * 1000 / bytesPerSecond - timer.ElapsedMilliseconds;
                        if (due > 0) {
                            Thread.Sleep((int)due);
                        }
                    }
                }
                stream.Flush();
            }
        }
    }
}
