/*
 * Collects the DLL names a PE file imports, both normal and delay-loaded, by walking the DOS
 * header, NT header, section table and the two import directories. Each RVA is mapped to a file
 * offset through the section list. Malformed headers give an empty list, and the result drops
 * case-insensitive duplicates while keeping first occurrences.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace R2Launcher.Core;

/// <summary>
/// Minimal PE import-table reader (no external dependencies).
/// Reads: DOS → NT headers → section table → import and delay-import descriptors (module names).
/// </summary>
public static class Pe
{
    public static List<string> Imports(string path)
    {
        var names = new List<string>();
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var r = new BinaryReader(f);
        if (f.Length < 256 || r.ReadUInt16() != 0x5A4D) return names;          // "MZ"
        f.Position = 0x3C;
        int e_lfanew = r.ReadInt32();
        // The NT header offset must be positive and leave at least 256 bytes before the end of the
        // file.
        if (e_lfanew <= 0 || e_lfanew > f.Length - 256) return names;
        f.Position = e_lfanew;
        if (r.ReadUInt32() != 0x00004550) return names;                         // "PE\0\0"
        r.ReadUInt16();                                                         // machine
        int nSections = r.ReadUInt16();
        // Skips TimeDateStamp, PointerToSymbolTable and NumberOfSymbols, which are 4 bytes each.
        f.Position += 12;                                                       // timestamps, symtable
        int optSize = r.ReadUInt16();
        r.ReadUInt16();
        long opt = f.Position;
        int magic = r.ReadUInt16();
        // Magic 0x20b marks PE32+, whose data directories start 112 bytes into the optional header
        // instead of 96. Each directory entry is 8 bytes, and only its RVA is read.
        long dirBase = opt + (magic == 0x20b ? 112 : 96);
        f.Position = dirBase + 1 * 8;                                           // directory[1] = imports
        uint impRva = r.ReadUInt32();
        f.Position = dirBase + 13 * 8;                                          // directory[13] = delay imports
        uint delayRva = r.ReadUInt32();
        long sections = opt + optSize;
        var secs = new List<uint[]>();                                          // va, virtSize, rawPtr, rawSize
        for (int i = 0; i < nSections && i < 96; i++)
        {
            // Section headers are 40 bytes each; the +8 skips the name so the next reads get
            // VirtualSize, VirtualAddress, SizeOfRawData and PointerToRawData in that order.
            f.Position = sections + i * 40 + 8;
            uint vsize = r.ReadUInt32(); uint va = r.ReadUInt32(); uint rsize = r.ReadUInt32(); uint rptr = r.ReadUInt32();
            secs.Add(new[] { va, System.Math.Max(vsize, rsize), rptr, rsize });
        }
        // Maps an RVA to a file offset through the first section that covers it, or returns -1
        // when none does. For example, with VirtualAddress 0x1000 and raw pointer 0x400, RVA
        // 0x1234 maps to 0x634.
        System.Func<uint, long> off = rva =>
        {
            foreach (var s in secs)
                if (rva >= s[0] && rva < s[0] + s[1]) return s[2] + (rva - s[0]);
            return -1;
        };
        System.Func<uint, string> nameAt = rva =>
        {
            long o = off(rva);
            if (o < 0 || o >= f.Length) return null;
            f.Position = o;
            var sb = new StringBuilder();
            // Stops at a NUL byte, at the end of the file (where ReadByte gives -1), or after 260
            // bytes.
            for (int k = 0; k < 260; k++) { int b = f.ReadByte(); if (b <= 0) break; sb.Append((char)b); }
            return sb.ToString();
        };
        if (impRva != 0)
        {
            long d = off(impRva);
            for (int i = 0; d >= 0 && i < 1024; i++)
            {
                // Import descriptors are 20 bytes with the name RVA at offset 12; a zero name ends
                // the table, and at most 1024 descriptors are read.
                f.Position = d + i * 20 + 12;                                   // name RVA field
                uint nameRva = r.ReadUInt32();
                if (nameRva == 0) break;
                var n = nameAt(nameRva);
                if (!string.IsNullOrEmpty(n)) names.Add(n);
            }
        }
        if (delayRva != 0)
        {
            long d = off(delayRva);
            for (int i = 0; d >= 0 && i < 1024; i++)
            {
                // Delay-load descriptors are 32 bytes, with the DLL name RVA at offset 4.
                f.Position = d + i * 32 + 4;                                    // name RVA (module names)
                uint nameRva = r.ReadUInt32();
                if (nameRva == 0) break;
                var n = nameAt(nameRva);
                if (!string.IsNullOrEmpty(n)) names.Add(n);
            }
        }
        return names.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
    }
}
