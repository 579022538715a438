/*
 * Serves files under one folder over HTTP, handling one request per connection, with settings that
 * slow down, cut off or drop responses. The constructor starts listening at once and launches an
 * accept loop. Each accepted connection gets its own background thread running Serve, which reads
 * the request head, maps the path under root, honours a Range start and streams the file. The
 * public fields are read live by those threads, so changing them affects connections already in
 * progress. Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace R2Launcher.Core
{
    /// <summary>HTTP/1.1 정적 서버. 기본은 127.0.0.1 임시 포트에 바인드한다.</summary>
    public sealed class MiniHttp : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string root;
        /// <summary>
        /// Set by Dispose and read by the accept thread.
        /// </summary>
        private volatile bool stop;

        public long BytesPerSecond;
        /// <summary>
        /// Connections numbered up to this value, counting from 1, are closed right after their
        /// request head is read, with no response.
        /// </summary>
        public int FailFirstN;
        /// <summary>
        /// When positive, each response body is cut off after this many bytes and the connection is
        /// closed.
        /// </summary>
        public int CutAfterBytes;
        /// <summary>
        /// Total body bytes written across all connections, updated with Interlocked.
        /// </summary>
        public long Served;
        private int requests;

        public int Port { get; private set; }

        public MiniHttp(string rootDir, int port = 0, IPAddress bind = null)
        {
            // Root ends in exactly one separator, so a sibling folder whose name begins with root's
            // fails the prefix check on requests.
            root = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            listener = new TcpListener(bind ?? IPAddress.Loopback, port);
            Host = (bind == null || bind.Equals(IPAddress.Any)) ? "127.0.0.1" : bind.ToString();
            listener.Start();
            // Port 0 lets the OS pick a free port, and the real port is read back after Start.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Loop) { IsBackground = true, Name = "minihttp" }.Start();
        }

        public string Host { get; private set; }
        public string Url { get { return "http://" + Host + ":" + Port + "/"; } }

        private void Loop()
        {
            while (!stop)
            {
                TcpClient c;
                // AcceptTcpClient throws once Dispose stops the listener, and that ends the loop.
                try { c = listener.AcceptTcpClient(); }
                catch { break; }
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            using (c)
            using (var s = c.GetStream())
            {
                try
                {
                    // The counter rises before the head is read, so a connection that sends no
                    // head still uses up one of the FailFirstN slots.
                    var n = Interlocked.Increment(ref requests);
                    var head = ReadHead(s);
                    if (head == null) return;
                    if (n <= FailFirstN) return;          // 첫 N개는 도중에 끊는다
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // The query string is dropped and percent-escapes are decoded before mapping;
                    // "GET /a%20b.bin?x=1" becomes "a b.bin".
                    var path = Uri.UnescapeDataString(lines[0].Split(' ')[1].Split('?')[0])
                        .TrimStart('/');
                    long start = 0;
                    // Only the start offset of a Range header is used: "bytes=100-" and
                    // "bytes=100-199" both give 100, and the body always runs to the end of the
                    // file. An unparsable value leaves start at 0.
                    foreach (var line in lines)
                        if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                        {
                            var r = line.Substring(6).Trim();
                            if (r.StartsWith("bytes="))
                                long.TryParse(r.Substring(6).TrimEnd('-').Split('-')[0], out start);
                        }
                    var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
                    // GetFullPath resolves any '..' first, so a request such as "/../x" lands
                    // outside root, fails the prefix test and gets 404; directories also get 404.
                    if (!full.StartsWith(root) || !File.Exists(full))
                    {
                        Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    using (var f = File.OpenRead(full))
                    {
                        long len = f.Length;
                        // Clamping keeps Content-Length from going negative when the start is past
                        // the end.
                        if (start > len) start = len;
                        var status = start > 0 ? "206 Partial Content" : "200 OK";
                        var hdr = new StringBuilder();
                        hdr.Append("HTTP/1.1 " + status + "\r\nContent-Length: " + (len - start) +
                                   "\r\nAccept-Ranges: bytes\r\nConnection: close\r\n");
                        if (start > 0)
                            hdr.Append("Content-Range: bytes " + start + "-" + (len - 1) + "/" + len + "\r\n");
                        hdr.Append("\r\n");
                        Write(s, hdr.ToString());
                        f.Position = start;
                        var buf = new byte[16 * 1024];
                        long sent = 0;
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        int read;
                        while ((read = f.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Writes only the bytes up to the cut, then returns so the using
                            // blocks close the socket mid-body.
                            if (CutAfterBytes > 0 && sent + read > CutAfterBytes)
                            {
                                s.Write(buf, 0, (int)Math.Max(0, CutAfterBytes - sent));
                                return;
                            }
                            s.Write(buf, 0, read);
                            sent += read;
                            Interlocked.Add(ref Served, read);
                            if (BytesPerSecond > 0)
                            {
                                // Target elapsed milliseconds for the bytes sent so far. At
                                // 1,000,000 bytes/s, 262,144 bytes sent should take about 262 ms,
                                // and the thread sleeps off any lead it has.
                                double wait = sent * 1000.0 / BytesPerSecond;
                                if (wait > sw.ElapsedMilliseconds) Thread.Sleep((int)(wait - sw.ElapsedMilliseconds));
                            }
                        }
                    }
                }
                catch { /* 클라이언트가 끊은 것 */ }
            }
        }

        private static string ReadHead(Stream s)
        {
            // Reads one byte at a time so no body bytes are taken from the stream. state counts
            // how much of CR LF CR LF has been matched in a row, and reaching 4 ends the head.
            // Returns null if the stream ends or 8192 characters pass first.
            var sb = new StringBuilder();
            int b, state = 0;
            while ((b = s.ReadByte()) >= 0 && sb.Length < 8192)
            {
                sb.Append((char)b);
                if (b == '\r') state = (state == 0 || state == 2) ? state + 1 : 0;
                else if (b == '\n') state = (state == 1 || state == 3) ? state + 1 : 0;
                else state = 0;
                if (state == 4) return sb.ToString();
            }
            return null;
        }

        private static void Write(Stream s, string t)
        {
            var b = Encoding.ASCII.GetBytes(t);
            s.Write(b, 0, b.Length);
        }

        public void Dispose()
        {
            stop = true;
            try { listener.Stop(); } catch { }
        }
    }
}
