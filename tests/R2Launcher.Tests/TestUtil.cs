using System;
using System.IO;
using System.IO.Compression;
using R2Launcher.Core;

namespace R2Launcher.Tests;

/// <summary>A temp folder removed after the test.</summary>
sealed class TempDir : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "r2t-" + Guid.NewGuid().ToString("N"));
    public TempDir() { Directory.CreateDirectory(Path); }
    public string this[string rel] { get { return System.IO.Path.Combine(Path, rel.Replace('/', System.IO.Path.DirectorySeparatorChar)); } }
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

static class Util
{
    public static byte[] Bytes(int n, int seed)
    {
        var b = new byte[n];
        new Random(seed).NextBytes(b);
        return b;
    }

    public static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// An .rfs (a stored zip) with the given entries, in order. The entry time is fixed, so the
    /// same entry gives the same part whenever the file is built.
    /// </summary>
    public static void Rfs(string path, params (string Name, byte[] Data)[] entries)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        using (var z = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (var e in entries)
            {
                var entry = z.CreateEntry(e.Name, CompressionLevel.NoCompression);
                entry.LastWriteTime = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
                using (var s = entry.Open()) s.Write(e.Data, 0, e.Data.Length);
            }
    }

    /// <summary>Puts data where a source serves the blob with this hash.</summary>
    public static string Blob(string www, byte[] data)
    {
        string sha = Hash.Sha256(data);
        Write(System.IO.Path.Combine(www, Manifest.BlobPath(sha)), data);
        return sha;
    }
}
