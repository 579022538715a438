/*
 * Hashing helpers that return lowercase hex strings, plus two small types: an IOException that
 * carries the path of a failed download, and a mutable progress record.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace R2Launcher.Core;

public static class Hash
{
    public static string Sha256(byte[] data) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(data)); }

    public static string Sha256(Stream s) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(s)); }

    public static string Sha256File(string path)
    {
        // Sharing read, write and delete lets the method hash a file that another process still
        // holds open; the buffer is 64 KiB.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16))
            return Sha256(fs);
    }

    public static string Hex(byte[] b)
    {
        var c = new char[b.Length * 2];
        // Writes the high nibble first in lowercase, so byte 0xAB gives "ab" and the output is
        // always twice the input length.
        for (int i = 0; i < b.Length; i++) { c[2 * i] = "0123456789abcdef"[b[i] >> 4]; c[2 * i + 1] = "0123456789abcdef"[b[i] & 15]; }
        return new string(c);
    }

    /// <summary>
    /// The text is encoded as ASCII, so any non-ASCII character becomes '?' before hashing.
    /// </summary>
    public static string Sha1Hex(string text) { using (var s = SHA1.Create()) return Hex(s.ComputeHash(Encoding.ASCII.GetBytes(text))); }
}

/// <summary>Raised when a download cannot be completed.</summary>
public sealed class DownloadFailedException : IOException
{
    public readonly string FilePath;
    public DownloadFailedException(string path, Exception inner) : base("download failed: " + path, inner) { FilePath = path; }
}

/// <summary>Update progress snapshot.</summary>
public sealed class UpdateProgress
{
    public Phase Phase;
    public string File;
    public long Done, Total;
    public int Index, Count;
}
