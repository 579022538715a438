// Part of the STAND-IN patch server (stubs/PatchServer): publishes a folder of client files the
// way the launcher's Updater reads them, with the library's own calls.
using System.IO;
using System.Linq;
using R2Launcher.Core;

namespace PatchServer;

public static class Publisher
{
    /// <summary>
    /// Writes every file under filesDir as blobs into wwwDir (an .rfs file as its parts and its
    /// tail), and the manifest as wwwDir/manifest.json.
    /// </summary>
    public static Manifest Publish(string filesDir, string wwwDir, string version)
    {
        var m = new Manifest { Version = version };
        string root = Path.GetFullPath(filesDir).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var full in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, System.StringComparer.Ordinal))
        {
            var f = new ManifestFile
            {
                Path = full.Substring(root.Length + 1).Replace('\\', '/'),
                Size = new FileInfo(full).Length,
                Sha256 = Hash.Sha256File(full),
                Fp = Fingerprint.Of(full),
            };
            using (var s = File.OpenRead(full))
            {
                if (Rfs.LooksLikeRfs(full))
                {
                    var layout = Rfs.Read(full, hash: true);
                    f.Entries = layout.Entries.Select(e => new System.Collections.Generic.KeyValuePair<string, long>(e.Sha256, e.Length)).ToList();
                    f.Tail = layout.TailSha256;
                    f.TailSize = layout.TailLength;
                    foreach (var e in layout.Entries) Blob(wwwDir, e.Sha256, s, e.Offset, e.Length);
                    Blob(wwwDir, f.Tail, s, layout.TailOffset, layout.TailLength);
                }
                else Blob(wwwDir, f.Sha256, s, 0, f.Size);
            }
            m.Files.Add(f);
        }
        Directory.CreateDirectory(wwwDir);
        File.WriteAllText(Path.Combine(wwwDir, "manifest.json"), m.ToJson());
        return m;
    }

    static void Blob(string wwwDir, string sha, Stream s, long offset, long length)
    {
        string path = Path.Combine(wwwDir, Manifest.BlobPath(sha));
        if (File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Rfs.ReadRange(s, offset, length));
    }
}
