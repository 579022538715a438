/*
 * Brings a client folder in line with a manifest in two steps. Plan checks each manifest path
 * stays under the client root and decides whether the file on disk already matches. It uses a
 * saved scan cache, a fingerprint or a full SHA-256 for this, and lists the content hashes still
 * needed; RFS files reuse chunks already in their current copy. Run fetches each needed hash once,
 * on several threads, into a blob folder. It then rebuilds every planned file, checks its
 * whole-file hash, swaps it in and deletes the blobs. Run works only from the job list that Plan
 * fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace R2Launcher.Core {
    public sealed class Updater {
        /// <summary>
        /// One out-of-date file: its manifest entry, its absolute path, a map of reusable chunks in
        /// its current copy (null when there is none or it is unreadable), and the parts to fetch.
        /// </summary>
        sealed class Job {
            public ManifestFile F;
            public string Full;
            public Dictionary<string, KeyValuePair<long, long>> Local; // our current copies: sha -> (offset,len)
            /// <summary>
            /// Hash and size of each part not found locally, each hash at most once per file.
            /// </summary>
            public List<KeyValuePair<string, long>> Need = new List<KeyValuePair<string, long>>();
        }

        readonly string root;
        /// <summary>
        /// Scratch folder root/.r2update holding blobs and, unless CacheDir is set, the scan cache.
        /// </summary>
        readonly string work;
        readonly Manifest manifest;
        readonly Downloader dl;
        readonly List<Job> jobs = new List<Job>();
        public Action<UpdateProgress> OnProgress;
        public bool Deep;                 // re-hash everything, ignore the scan cache
        public int FastHits, DeepChecks;  // how many files each check path settled
        public string CacheDir;           // where scan-cache.json lives; defaults to the work dir

        /// <summary>
        /// Sum of sizes of distinct needed hashes across all jobs, set by Plan and used as Run's
        /// download total.
        /// </summary>
        public long DownloadBytes { get; private set; }

        public readonly List<string> Missing = new List<string>();

        public Updater(string clientDir, Manifest m, Downloader d) {
            root = Path.GetFullPath(clientDir); manifest = m; dl = d;
            // A trailing separator is dropped, except from a drive or file-system root.
            if (root != Path.GetPathRoot(root)) root = root.TrimEnd(Path.DirectorySeparatorChar);
            work = Path.Combine(root, ".r2update");
        }

        public int PendingFiles { get { return jobs.Count; } }
        /// <summary>
        /// Run starts at least one worker even if this is zero or negative.
        /// </summary>
        public int Threads = 4;

        public void Plan(CancellationToken ct) {
            // The cache must be loaded first because UpToDate reads and writes it.
            jobs.Clear(); Missing.Clear(); LoadCache();
            int index = 0; long total = manifest.Files.Sum(x => x.Size), at = 0;
            foreach (var f in manifest.Files) {
                ct.ThrowIfCancellationRequested();
                Report(Phase.Scanning, f.Path, at, total, index++, manifest.Files.Count);
                at += f.Size;
                // GetFullPath collapses "." and ".." segments, so the prefix check below sees the
                // real location.
                string full = Path.GetFullPath(Path.Combine(root, f.Path.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator stops a sibling folder such as root + "x" from passing. A
                // rooted manifest path, or one whose ".." segments climb out, resolves outside root
                // and fails here.
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("path escapes client dir: " + f.Path);
                var job = new Job { F = f, Full = full };
                // An existing Keep file is left alone whatever its contents; a missing one is
                // planned like any other file but not listed in Missing.
                if (f.Keep && File.Exists(full)) continue;
                if (!f.Keep && !File.Exists(full)) Missing.Add(f.Path);
                if (File.Exists(full)) {
                    var fi = new FileInfo(full);
                    // Size is checked first, so a file of the wrong length never costs a
                    // fingerprint or hash.
                    if (fi.Length == f.Size && UpToDate(f, full, fi)) continue;
                    if (f.IsRfs) {
                        try {
                            // The stale copy is parsed and hashed so its entries and tail can
                            // serve as sources, keyed by SHA-256 with their byte range.
                            var layout = Rfs.Read(full, hash: true);
                            job.Local = new Dictionary<string, KeyValuePair<long, long>>();
                            foreach (var e in layout.Entries) job.Local[e.Sha256] = new KeyValuePair<long, long>(e.Offset, e.Length);
                            job.Local[layout.TailSha256] = new KeyValuePair<long, long>(layout.TailOffset, layout.TailLength);
                        } catch (InvalidDataException) { job.Local = null; } // corrupt: fetch everything
                    }
                }
                if (f.IsRfs) {
                    // Example: entries A, B, A plus tail T with A present locally gives Need = B,
                    // T; with a null map every distinct part is needed.
                    var seen = new HashSet<string>();
                    foreach (var n in f.Entries.Concat(new[] { new KeyValuePair<string, long>(f.Tail, f.TailSize) }))
                        if ((job.Local == null || !job.Local.ContainsKey(n.Key)) && seen.Add(n.Key)) job.Need.Add(n);
                } else job.Need.Add(new KeyValuePair<string, long>(f.Sha256, f.Size));
                // A job with an empty Need is still kept, because Apply must rebuild the file from
                // local ranges.
                jobs.Add(job);
            }
            // Saving here keeps fingerprints and hashes measured by the scan even if Run is never
            // called.
            SaveCache();
            // A hash shared by several files counts once, matching the deduplicated queue in Run.
            DownloadBytes = jobs.SelectMany(j => j.Need).GroupBy(n => n.Key).Sum(g => g.First().Value);
        }

        public void Run(CancellationToken ct) {
            // dedup across files: the same chunk can be needed by many; the queue holds each once
            var gather = jobs.SelectMany(j => j.Need).GroupBy(n => n.Key).Select(g => g.First()).ToList();
            long done = 0;
            var queue = new Queue<KeyValuePair<string, long>>(gather);
            dl.OnBytes = n => Interlocked.Add(ref done, n);
            Exception error = null;
            var threads = new List<Thread>();
            object gate = new object();
            // Each worker dequeues under the lock and exits once the queue is empty, an error is
            // recorded or cancellation is requested, so one failure stops the rest after their
            // current fetch.
            for (int t = 0; t < Math.Max(1, Threads); t++) {
                var th = new Thread(() => {
                    while (true) {
                        KeyValuePair<string, long> n;
                        lock (gate) { if (queue.Count == 0 || error != null || ct.IsCancellationRequested) return; n = queue.Dequeue(); }
                        try {
                            string bf = BlobFile(n.Key);
                            // Checked before Fetch so a blob of the expected length already on
                            // disk still adds its full size to progress.
                            bool already = File.Exists(bf) && new FileInfo(bf).Length == n.Value;
                            dl.Fetch(n.Key, n.Value, bf, ct);
                            if (already) Interlocked.Add(ref done, n.Value);  // reuse from a previous run
                        } catch (OperationCanceledException c) {
                            lock (gate) { if (error == null) error = c; }
                            return;
                        } catch (Exception ex) {
                            // The first job needing the hash names the failing file; otherwise the
                            // first 12 characters of the hash are shown.
                            var owner = jobs.FirstOrDefault(j => j.Need.Any(x => x.Key == n.Key));
                            lock (gate) { if (error == null) error = new DownloadFailedException(owner != null ? owner.F.Path : n.Key.Substring(0, 12), ex); }
                            return;
                        }
                    }
                }) { IsBackground = true, Name = "dl" + t };
                threads.Add(th); th.Start();
            }
            // The calling thread only reports progress every 100 ms until all workers exit.
            while (threads.Any(x => x.IsAlive)) { Report(Phase.Downloading, null, Interlocked.Read(ref done), DownloadBytes, 0, jobs.Count); Thread.Sleep(100); }
            ct.ThrowIfCancellationRequested();
            if (error != null) throw error;
            Report(Phase.Downloading, null, DownloadBytes, DownloadBytes, 0, jobs.Count);

            // Files are rebuilt only after every blob is on disk, so a download failure leaves all
            // target files untouched.
            for (int i = 0; i < jobs.Count; i++) {
                ct.ThrowIfCancellationRequested();
                Report(Phase.Applying, jobs[i].F.Path, i, jobs.Count, i, jobs.Count);
                Apply(jobs[i]);
            }

            // Saves the entries RememberSha wrote, so the next Plan can match rebuilt files
            // without rehashing.
            SaveCache();
            Cleanup();
            Report(Phase.Done, null, jobs.Count, jobs.Count, jobs.Count, jobs.Count);
        }

        // rebuild the file from its parts, hashing as we write, then swap it in
        void Apply(Job j) {
            Directory.CreateDirectory(Path.GetDirectoryName(j.Full));
            // Writing to a side file keeps the current copy readable as a chunk source and intact
            // if the rebuild fails.
            string tmp = j.Full + ".r2new";
            using (var h = SHA256.Create()) {
                using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16)) {
                    FileStream keep = null;
                    try {
                        if (j.F.IsRfs && j.Local != null) keep = new FileStream(j.Full, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
                        foreach (var n in j.F.IsRfs ? j.F.Entries.Concat(new[] { new KeyValuePair<string, long>(j.F.Tail, j.F.TailSize) })
                                                    : (IEnumerable<KeyValuePair<string, long>>)new[] { new KeyValuePair<string, long>(j.F.Sha256, j.F.Size) }) {
                            KeyValuePair<long, long> at;
                            // Parts go out in manifest order, entries then tail, each from its old
                            // range when its hash is mapped, else from its blob starting at offset
                            // 0.
                            if (keep != null && j.Local.TryGetValue(n.Key, out at)) Copy(keep, at.Key, at.Value, o, h);
                            else using (var s = new FileStream(BlobFile(n.Key), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                                     Copy(s, 0, n.Value, o, h);
                        }
                    } finally { if (keep != null) keep.Dispose(); }
                }
                h.TransformFinalBlock(new byte[0], 0, 0);
                // On mismatch the side file is deleted and the original stays as it was.
                if (Hash.Hex(h.Hash) != j.F.Sha256) {
                    File.Delete(tmp);
                    throw new InvalidDataException("rebuilt file does not match manifest: " + j.F.Path);
                }
            }
            Replace(tmp, j.Full);
            // Recording size, timestamp, fingerprint and hash lets the next scan accept this file
            // straight from the cache.
            RememberSha(j.Full, j.F.Sha256, j.F.Fp);
        }

        /// <summary>
        /// Copies exactly length bytes from offset, hashing the same bytes; a source that ends
        /// early throws. Example: 150000 bytes take reads of 65536, 65536 and 18928 when each read
        /// fills.
        /// </summary>
        static void Copy(Stream src, long offset, long length, Stream dst, HashAlgorithm h) {
            var buf = new byte[1 << 16];
            src.Position = offset;
            long left = length;
            while (left > 0) {
                int r = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (r <= 0) throw new EndOfStreamException();
                dst.Write(buf, 0, r); h.TransformBlock(buf, 0, r, null, 0);
                left -= r;
            }
        }

        static void Replace(string tmp, string target) {
            if (File.Exists(target)) {
                // Clearing attributes lets a read-only target be moved and deleted.
                File.SetAttributes(target, FileAttributes.Normal);
                // two-step so a failure between steps still leaves a complete file on disk
                string back = target + ".r2old";
                // A leftover backup would make the move fail, so it is removed first.
                if (File.Exists(back)) File.Delete(back);
                File.Move(target, back);
                try { File.Move(tmp, target); } catch { File.Move(back, target); throw; }
                File.Delete(back);
            } else File.Move(tmp, target);
        }

        /// <summary>
        /// Blobs are grouped by the first two hash characters, e.g. a hash starting "ab" lands in
        /// blobs/ab/.
        /// </summary>
        string BlobFile(string sha) { return Path.Combine(work, "blobs", sha.Substring(0, 2), sha); }

        void Cleanup() {
            // Only the blobs folder is removed, and errors are ignored so a locked file can't fail
            // a finished update.
            try { var b = Path.Combine(work, "blobs"); if (Directory.Exists(b)) Directory.Delete(b, true); } catch { }
        }

        void Report(Phase ph, string file, long done, long total, int index, int count) {
            if (OnProgress != null) OnProgress(new UpdateProgress { Phase = ph, File = file, Done = done, Total = total, Index = index, Count = count });
        }

        // ---- scan cache -------------------------------------------------------
        // relative path -> "size:mtime|fp|sha"
        string CacheFile { get { return Path.Combine(CacheDir ?? work, "scan-cache.json"); } }

        /// <summary>
        /// A cached fingerprint or hash counts only while size and last-write ticks equal the
        /// stored key. Deep skips cache and fingerprint and always hashes the file, and every path
        /// rewrites the entry.
        /// </summary>
        bool UpToDate(ManifestFile f, string full, FileInfo fi) {
            string rel = full.Substring(root.Length + 1);
            string key = fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
            string fp = null, sha = null; object hit;
            if (!Deep && cache.TryGetValue(rel, out hit)) {
                var p = ((string)hit).Split('|');
                // A different key means the file changed since it was cached, so the stored values
                // are ignored.
                if (p[0] == key) {
                    if (p.Length == 3) { fp = p[1]; sha = p[2]; }  // current layout
                    else if (p.Length == 2) sha = p[1];            // entry without a fingerprint
                }
            }
            // a fingerprint that matches the manifest's is taken as the file being up to date,
            // so the full hash is skipped
            if (!Deep && !string.IsNullOrEmpty(f.Fp)) {
                string g = !string.IsNullOrEmpty(fp) ? fp : Fingerprint.Of(full);
                // Written before comparing, so a measured fingerprint is kept even when it
                // differs.
                cache[rel] = key + "|" + g + "|" + sha;
                if (g == f.Fp) { FastHits++; return true; }
                fp = g;  // mismatch: remember what we measured
            }
            // Reached when Deep is set, the manifest has no fingerprint, or the fingerprint
            // differs.
            DeepChecks++;
            var h = !Deep && !string.IsNullOrEmpty(sha) ? sha : Hash.Sha256File(full);
            cache[rel] = key + "|" + fp + "|" + h;
            return h == f.Sha256;
        }
        /// <summary>
        /// Relative path to "size:mtime|fp|sha", compared case-insensitively.
        /// </summary>
        Dictionary<string, object> cache;

        void LoadCache() {
            cache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // A missing or malformed cache file leaves the cache empty, so every file is checked
            // again.
            try { if (File.Exists(CacheFile)) cache = new Dictionary<string, object>((Dictionary<string, object>)Manifest.Json().DeserializeObject(File.ReadAllText(CacheFile)), StringComparer.OrdinalIgnoreCase); }
            catch { }
        }
        void SaveCache() {
            try { Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)); File.WriteAllText(CacheFile, Manifest.Json().Serialize(cache)); }
            catch { }
        }
        void RememberSha(string full, string sha, string fp) {
            var fi = new FileInfo(full);
            // Read after the replace, so the key matches the file now on disk.
            cache[full.Substring(root.Length + 1)] = fi.Length + ":" + fi.LastWriteTimeUtc.Ticks + "|" + fp + "|" + sha;
        }
    }
}
