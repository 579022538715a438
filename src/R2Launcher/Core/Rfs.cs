/*
 * Reads the ZIP-style end record and central directory of .rfs files to split them into byte
 * ranges and hash them, and produces quick fingerprints for change detection. Fingerprint.Of picks
 * FastFingerprint for .rfs names and HeadTail for everything else, and returns an empty string if
 * either throws. Rfs.Read lists the central entries and sorts them by local header offset. The
 * gaps between offsets become contiguous ranges covering the file from 0 to the central directory,
 * plus one tail range to the end. HashRange and ReadRange work on any seekable stream and move its
 * Position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace R2Launcher.Core
{
    public sealed class RfsEntry
    {
        /// <summary>
        /// Empty for the unnamed entry that Read inserts to cover bytes before the first listed
        /// offset.
        /// </summary>
        public string Name;
        /// <summary>
        /// Local header offset taken from the central directory. Length runs from here to the next
        /// entry or to the tail, so it covers the header as well as the data.
        /// </summary>
        public long Offset;
        public long Length;
        public string Sha256;
    }

    public sealed class RfsLayout
    {
        public List<RfsEntry> Entries = new List<RfsEntry>();
        public long TailOffset;   // 마지막 항목 끝 = 중앙 디렉터리 시작
        /// <summary>
        /// Bytes from the start of the central directory to the end of the file, end record
        /// included.
        /// </summary>
        public long TailLength;
        public long FileLength;
        public string TailSha256;
    }

    public static class Fingerprint
    {
        /// <summary>빠른 지문 구분 태그. z=중앙 디렉터리 해시, h=머리+꼬리.</summary>
        public static string Of(string path)
        {
            // Any exception, such as a missing file or a .rfs with no end record, yields an empty
            // string instead of propagating.
            try
            {
                return Rfs.LooksLikeRfs(path) ? Rfs.FastFingerprint(path) : HeadTail(path);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>큰 이진을 다시 훑지 않고 그럴듯한 옛 파일과 구분하는 방법.</summary>
        public static string HeadTail(string path)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            using (var sha = SHA256.Create())
            {
                long len = f.Length;
                // Mixing in the 8-byte length makes files with the same head and tail but
                // different sizes differ.
                sha.TransformBlock(BitConverter.GetBytes(len), 0, 8, null, 0);
                const int W = 1 << 16;
                var b = new byte[W];
                int n = ReadAt(f, 0, b, (int)Math.Min(W, len));
                sha.TransformBlock(b, 0, n, null, 0);
                if (len > W)
                {
                    // The tail window never starts before W, so it never overlaps the head. A 100
                    // KiB file hashes bytes 0–64 KiB and then 64–100 KiB; a 1 MiB file hashes its
                    // first and last 64 KiB.
                    long tail = Math.Max(W, len - W);
                    n = ReadAt(f, tail, b, (int)(len - tail));
                    sha.TransformBlock(b, 0, n, null, 0);
                }
                sha.TransformFinalBlock(b, 0, 0);
                return "h:" + Hash.Hex(sha.Hash);
            }
        }

        private static int ReadAt(Stream s, long pos, byte[] buf, int count)
        {
            s.Position = pos;
            int t = 0;
            while (t < count) { int r = s.Read(buf, t, count - t); if (r <= 0) break; t += r; }
            return t;
        }
    }

    public static class Rfs
    {
        /// <summary>
        /// 핑거프린트 = SHA-256(file_length:u64 LE || 중앙 디렉터리 바이트).
        /// </summary>
        public static string FastFingerprint(string path)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            {
                long len = f.Length;                          // 길이 관측값
                // 22 bytes is the fixed size of the end record and 0xFFFF the longest comment it
                // can carry, so the record must lie inside this window.
                int tail = (int)Math.Min(len, 22 + 0xFFFF);
                var buf = new byte[tail];
                f.Position = len - tail;
                ReadFull(f, buf, 0, tail);
                int eocd = -1;
                // Scans backward for the PK 05 06 signature, so the match closest to the end of
                // the file wins.
                for (int i = tail - 22; i >= 0; i--)
                    if (buf[i] == 0x50 && buf[i + 1] == 0x4B && buf[i + 2] == 5 && buf[i + 3] == 6) { eocd = i; break; }
                if (eocd < 0) throw new InvalidDataException("not a zip/rfs: " + path);
                // The central directory's size sits at +12 and its offset at +16 in the end
                // record.
                long cdSize = BitConverter.ToUInt32(buf, eocd + 12);
                long cdOff = BitConverter.ToUInt32(buf, eocd + 16);
                // Refuses a directory that would run past the end of the file.
                if (cdOff + cdSize > len) throw new InvalidDataException("bad central directory: " + path);
                var cd = new byte[cdSize];
                f.Position = cdOff;
                ReadFull(f, cd, 0, (int)cdSize);
                using (var sha = SHA256.Create())
                {
                    sha.TransformBlock(BitConverter.GetBytes(len), 0, 8, null, 0);
                    sha.TransformFinalBlock(cd, 0, cd.Length);
                    return "z:" + Hash.Hex(sha.Hash);
                }
            }
        }

        public static bool LooksLikeRfs(string path)
        {
            return path.EndsWith(".rfs", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>.rfs 의 중앙 디렉터리를 읽는다. hash 이면 항목 범위 해시도 계산한다.</summary>
        public static RfsLayout Read(string path, bool hash)
        {
            // Unlike the fingerprint readers, this open lets other processes only read the file
            // while it is held.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                long len = f.Length;
                int tailLen = (int)Math.Min(len, 22 + 0xFFFF);
                var buf = new byte[tailLen];
                f.Position = len - tailLen;
                ReadFull(f, buf, 0, tailLen);
                int eocd = -1;
                for (int i = tailLen - 22; i >= 0; i--)
                    if (buf[i] == 0x50 && buf[i + 1] == 0x4B && buf[i + 2] == 5 && buf[i + 3] == 6) { eocd = i; break; }
                if (eocd < 0) throw new InvalidDataException("not a zip/rfs: " + path);
                // The entry count comes from the 16-bit total at +10.
                int count = BitConverter.ToUInt16(buf, eocd + 10);
                long cdSize = BitConverter.ToUInt32(buf, eocd + 12);
                long cdOff = BitConverter.ToUInt32(buf, eocd + 16);
                if (cdOff + cdSize > len) throw new InvalidDataException("bad central directory: " + path);
                var cd = new byte[cdSize];
                f.Position = cdOff;
                ReadFull(f, cd, 0, (int)cdSize);
                var entries = new List<RfsEntry>(count);
                int o = 0;
                for (int i = 0; i < count; i++)
                {
                    // Each central header is 46 fixed bytes followed by the name, extra and
                    // comment. Their lengths at +28, +30 and +32 move o to the next header.
                    if (BitConverter.ToUInt32(cd, o) != 0x02014B50) throw new InvalidDataException("bad central entry: " + path);
                    int nameLen = BitConverter.ToUInt16(cd, o + 28);
                    int extraLen = BitConverter.ToUInt16(cd, o + 30);
                    int commentLen = BitConverter.ToUInt16(cd, o + 32);
                    long localOff = BitConverter.ToUInt32(cd, o + 42);
                    // Names are decoded with code page 437.
                    string name = Encoding.GetEncoding(437).GetString(cd, o + 46, nameLen);
                    entries.Add(new RfsEntry { Name = name, Offset = localOff });
                    o += 46 + nameLen + extraLen + commentLen;
                }
                // Sorting by offset makes neighbouring entries bound each other's ranges, whatever
                // the directory order.
                entries.Sort((a, b) => a.Offset.CompareTo(b.Offset));
                // The unnamed entry at 0 keeps every byte before the directory covered. With no
                // entries at all, it alone spans 0 to cdOff.
                if (entries.Count == 0 || entries[0].Offset > 0)
                    entries.Insert(0, new RfsEntry { Name = "", Offset = 0 });
                // Offsets 0, 100 and 250 with the directory at 400 give lengths 100, 150 and 150.
                for (int i = 0; i < entries.Count; i++)
                    entries[i].Length = (i + 1 < entries.Count ? entries[i + 1].Offset : cdOff) - entries[i].Offset;
                var layout = new RfsLayout
                {
                    Entries = entries,
                    TailOffset = cdOff,
                    TailLength = len - cdOff,
                    FileLength = len,
                };
                if (hash)
                {
                    // Each HashRange call seeks the same open stream, one range after another.
                    foreach (var e in entries) e.Sha256 = HashRange(f, e.Offset, e.Length);
                    layout.TailSha256 = HashRange(f, cdOff, len - cdOff);
                }
                return layout;
            }
        }

        public static string HashRange(Stream f, long offset, long length)
        {
            using (var sha = SHA256.Create())
            {
                var buf = new byte[1 << 16];
                f.Position = offset;
                long left = length;
                while (left > 0)
                {
                    int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    // A stream shorter than offset + length throws instead of hashing a short
                    // range.
                    if (n <= 0) throw new EndOfStreamException();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    left -= n;
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hash.Hex(sha.Hash);
            }
        }

        public static byte[] ReadRange(Stream f, long offset, long length)
        {
            // length is narrowed to int, so the range must fit in one array.
            var b = new byte[(int)length];
            f.Position = offset;
            ReadFull(f, b, 0, b.Length);
            return b;
        }

        private static void ReadFull(Stream s, byte[] b, int o, int n)
        {
            while (n > 0)
            {
                int r = s.Read(b, o, n);
                if (r <= 0) throw new EndOfStreamException();
                o += r; n -= r;
            }
        }
    }
}
