using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace R2Launcher.Core;

/// <summary>
/// A download source. Base ends with '/': a blob lies at Base + Manifest.BlobPath(sha), the
/// manifest at Base + config.ManifestName.
/// </summary>
public sealed class Source
{
    public string Id;
    public string Base;
}

/// <summary>
/// Fetches blobs by SHA-256 from the sources in order. Fetch may be called from several threads
/// at once on one Downloader.
/// </summary>
public sealed class Downloader
{
    public List<Source> Sources = new List<Source>();
    public long SpeedLimit;                 // bytes/s over all threads, 0 = none
    public string UserAgent = "R2Launcher/0.2";
    public Action<long> OnBytes;            // each written chunk, and once the bytes of a partial file resumed
    public Action<Source, Source, string> OnSourceSwitch;   // from, to, reason

    const int Tries = 3;
    int current;
    readonly object gate = new object();
    Stopwatch clock;
    long metered;

    public void Fetch(string sha, long size, string path, CancellationToken ct)
    {
        // A complete file left by an earlier run is kept.
        if (File.Exists(path))
        {
            long len = new FileInfo(path).Length;
            if (len == size && Hash.Sha256File(path) == sha) return;
            if (len >= size) File.Delete(path);
            // Bytes of a partial file from an earlier run are reported once, as resumed progress.
            else if (OnBytes != null) OnBytes(len);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Exception last = null;
        int src;
        lock (gate) src = current;
        for (int tried = 0; tried < Sources.Count; tried++)
        {
            for (int i = 0; i < Tries; i++)
            {
                ct.ThrowIfCancellationRequested();
                try { Get(Sources[src], sha, size, path, ct); return; }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    ct.ThrowIfCancellationRequested();
                    last = e;
                }
            }
            // The partial file stays, so the next source resumes where this one stopped.
            int next = (src + 1) % Sources.Count;
            if (tried + 1 < Sources.Count)
            {
                bool moved = false;
                lock (gate) if (current == src) { current = next; moved = true; }
                if (moved && OnSourceSwitch != null) OnSourceSwitch(Sources[src], Sources[next], last.Message);
            }
            src = next;
        }
        throw new IOException("all sources failed: " + (last == null ? "no source" : last.Message), last);
    }

    void Get(Source s, string sha, long size, string path, CancellationToken ct)
    {
        long have = File.Exists(path) ? new FileInfo(path).Length : 0;
        if (have < size)
        {
            var req = (HttpWebRequest)WebRequest.Create(s.Base + Manifest.BlobPath(sha));
            req.UserAgent = UserAgent;
            req.Timeout = req.ReadWriteTimeout = 15000;
            // The default of two connections per host would leave Updater's other threads waiting.
            req.ServicePoint.ConnectionLimit = Math.Max(req.ServicePoint.ConnectionLimit, 8);
            if (have > 0) req.AddRange(have);
            using (ct.Register(req.Abort))
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var body = resp.GetResponseStream())
            // A 200 to a range request is the whole file again, so it is written from the start.
            using (var o = new FileStream(path, resp.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16))
            {
                var buf = new byte[1 << 16];
                int n;
                while ((n = body.Read(buf, 0, buf.Length)) > 0)
                {
                    if (o.Length + n > size) throw new InvalidDataException("longer than expected: " + sha);
                    o.Write(buf, 0, n);
                    if (OnBytes != null) OnBytes(n);
                    Throttle(n);
                }
            }
        }
        long got = new FileInfo(path).Length;
        if (got < size) throw new IOException("connection closed at " + got + " of " + size + " bytes");
        if (Hash.Sha256File(path) != sha)
        {
            File.Delete(path);
            throw new InvalidDataException("sha256 mismatch: " + sha);
        }
    }

    void Throttle(int n)
    {
        if (SpeedLimit <= 0) return;
        long wait;
        lock (gate)
        {
            if (clock == null) clock = Stopwatch.StartNew();
            metered += n;
            // The time at which all bytes so far are due at the limit, e.g. 3 MB at 3 MB/s is due
            // at 1000 ms.
            wait = metered * 1000 / SpeedLimit - clock.ElapsedMilliseconds;
        }
        if (wait > 0) Thread.Sleep((int)Math.Min(wait, 2000));
    }

    public static byte[] GetBytes(string url, int timeoutMs, string userAgent)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = userAgent;
        req.Timeout = req.ReadWriteTimeout = timeoutMs;
        using (var resp = req.GetResponse())
        using (var body = resp.GetResponseStream())
        using (var m = new MemoryStream())
        {
            body.CopyTo(m);
            return m.ToArray();
        }
    }
}
