/*
 * Describes the set of files a server publishes, converts it to and from JSON, and checks relative
 * paths. ToJson writes only the optional keys a file actually uses: keep, fp, and the RFS group of
 * entries, tail and tail_size. Parse reads those keys back as optional, so a manifest round-trips
 * through the two methods. Parse throws on the first entry whose path fails SafePath, so a
 * returned Manifest holds only relative paths with no '.', '..' or empty segments. BlobPath maps a
 * content hash to a two-level storage path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace R2Launcher.Core
{
    /// <summary>
    /// 서버가 배포하는 파일 하나.
    ///
    /// Keep == true     : 사용자 로컬값을 보존
    /// Fp != null       : 빠른 지문.
    /// Entries != null  : .rfs 형식이다. 항목 범위로 비교한다.
    /// </summary>
    public sealed class ManifestFile
    {
        public string Path;     // 클라이언트 폴더 기준 상대 경로
        public long Size;
        public string Sha256;
        public bool Keep;
        public string Fp;

        // ---- RFS 전용 ----
        /// <summary>RFS 조각 목록 (조각 SHA-256, 조각 길이), 파일 안의 순서대로.</summary>
        public List<KeyValuePair<string, long>> Entries;
        /// <summary>중앙 디렉터리부터 파일 끝까지의 SHA-256.</summary>
        public string Tail;
        /// <summary>
        /// Length of the byte range that Tail hashes.
        /// </summary>
        public long TailSize;

        /// <summary>
        /// A non-null Entries list is the only marker of an RFS file; Tail and TailSize mean
        /// something only when this is true.
        /// </summary>
        public bool IsRfs { get { return Entries != null; } }
    }

    public sealed class Manifest
    {
        public string Version;
        public List<ManifestFile> Files = new List<ManifestFile>();

        public static JavaScriptSerializer Json()
        {
            // Lifts the serializer's default length cap so large manifests still serialize and
            // parse.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }

        public string ToJson()
        {
            var files = new List<object>();
            foreach (var f in Files)
            {
                var d = new Dictionary<string, object> {
                    { "path", f.Path }, { "size", f.Size }, { "sha256", f.Sha256 },
                };
                // Keep and Fp are written only when set, so an ordinary file carries just path,
                // size and sha256.
                if (f.Keep) d["keep"] = true;
                if (!string.IsNullOrEmpty(f.Fp)) d["fp"] = f.Fp;
                if (f.IsRfs)
                {
                    // Each entry is written as a two-element array [part SHA-256, part length],
                    // which Parse reads back by index.
                    d["entries"] = f.Entries.Select(e => (object)new object[] { e.Key, e.Value }).ToList();
                    d["tail"] = f.Tail;
                    d["tail_size"] = f.TailSize;
                }
                files.Add(d);
            }
            return Json().Serialize(new Dictionary<string, object> {
                { "version", Version }, { "files", files },
            });
        }

        public static Manifest Parse(string json)
        {
            // DeserializeObject returns Dictionary<string, object> for JSON objects and object[]
            // for arrays, and the casts below rely on that; a missing required key or a wrong type
            // throws.
            var root = (Dictionary<string, object>)Json().DeserializeObject(json);
            var m = new Manifest { Version = (string)root["version"] };
            foreach (Dictionary<string, object> f in (object[])root["files"])
            {
                // Numbers can come back as int, long or decimal depending on their magnitude, so
                // Convert.ToInt64 is used instead of a cast.
                var mf = new ManifestFile
                {
                    Path = (string)f["path"],
                    Size = Convert.ToInt64(f["size"]),
                    Sha256 = (string)f["sha256"],
                };
                if (!SafePath(mf.Path))
                    throw new FormatException("unsafe path in manifest: " + mf.Path);
                // Only a JSON boolean true sets Keep; the string "true" or any other value leaves
                // it false. A non-string fp becomes null.
                object keep; mf.Keep = f.TryGetValue("keep", out keep) && keep is bool && (bool)keep;
                object fp; mf.Fp = f.TryGetValue("fp", out fp) ? fp as string : null;
                object entries;
                if (f.TryGetValue("entries", out entries))
                {
                    mf.Entries = new List<KeyValuePair<string, long>>();
                    foreach (object[] e in (object[])entries)
                        mf.Entries.Add(new KeyValuePair<string, long>((string)e[0], Convert.ToInt64(e[1])));
                    // Once entries is present, tail and tail_size are required, and a missing one
                    // throws.
                    mf.Tail = (string)f["tail"];
                    mf.TailSize = Convert.ToInt64(f["tail_size"]);
                }
                m.Files.Add(mf);
            }
            return m;
        }

        public static bool SafePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 260) return false;
            // Rooted paths and anything containing a colon, such as a drive letter, are refused.
            if (p.StartsWith("/") || p.StartsWith("\\") || p.Contains(":")) return false;
            // Both separators are split so mixed paths are checked too. Empty segments catch
            // doubled or trailing separators: "a//b" and "a/" fail, and "data/../x" fails on '..'.
            foreach (var part in p.Split('/', '\\'))
                if (part == ".." || part == "." || part.Length == 0) return false;
            return true;
        }

        /// <summary>
        /// A hash starting "ab" maps to blobs/ab/&lt;hash&gt;; sha must have at least two
        /// characters.
        /// </summary>
        public static string BlobPath(string sha) { return "blobs/" + sha.Substring(0, 2) + "/" + sha; }
    }
}
