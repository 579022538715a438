/*
 * Examines the machine and the client folder and reports problems as coded issues, each with a
 * level, a resource key and arguments for formatting a message. Run calls six checks in turn on
 * one shared list. Each check runs inside Try, so an exception in one is logged and the others
 * still report. The checks cover the OS version, runtime DLLs imported by the client binaries, the
 * folder path and whether it can be written, the ANSI code page, free disk space and files listed
 * as missing. When set, SelfCheckInput's nullable members replace the live probes of the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace R2Launcher.Core
{
    public sealed class CheckIssue
    {
        public string Code;
        public CheckLevel Level;
        public string Key;     // 리소스 키 (chk + code)
        /// <summary>
        /// Arguments for the message that Key names, in the order each check passes them.
        /// </summary>
        public object[] Args = new object[0];
        public RuntimeKind Fix;  // Runtime 계열이면 설치할 대상
        public override string ToString() { return Code + " " + Level + " " + string.Join(", ", Args.Select(a => a == null ? "" : a.ToString())); }
    }

    public sealed class SelfCheckInput
    {
        public string ClientDir;
        public string Lang;
        public long NeedBytes;              // 필요한 예상 바이트
        public Version OsVersion;           // null 이면 실제 OS
        public int? AnsiCodePage;           // null 이면 GetACP()
        public Func<string, bool> SystemDllExists;  // null 이면 시스템 경로 파일 존재로 판정
        public long? FreeBytes;             // null 이면 드라이브 조사
        /// <summary>
        /// When false, CheckPath skips the write probe, which would otherwise create a .r2update
        /// folder in ClientDir.
        /// </summary>
        public bool TestWrite = true;
        public List<string> MissingFiles = new List<string>();  // 클라이언트 폴더에 없는 매니페스트 경로
    }

    public static class SelfCheck
    {
        /// <summary>실패는 전부 모은다. 잠재 문제는 경고로.</summary>
        public static List<CheckIssue> Run(SelfCheckInput inp)
        {
            var list = new List<CheckIssue>();
            Try(list, () => CheckOs(inp, list));
            Try(list, () => CheckRuntimes(inp, list));
            Try(list, () => CheckPath(inp, list));
            Try(list, () => CheckCodePage(inp, list));
            Try(list, () => CheckDisk(inp, list));
            Try(list, () => CheckMissing(inp, list));
            // Sorted by Level in descending numeric order of the enum, then by code, so issues at
            // the highest-valued level come first.
            return list.OrderByDescending(i => i.Level).ThenBy(i => i.Code).ToList();
        }

        /// <summary>
        /// Receives messages from checks that threw and from PE files that could not be read; the
        /// default discards them.
        /// </summary>
        public static Action<string> Log = s => { };

        private static void Try(List<CheckIssue> list, Action a)
        {
            try { a(); }
            catch (Exception e) { Log("selfcheck: " + e.Message); }
        }

        private static void Add(List<CheckIssue> list, string code, CheckLevel lv, RuntimeKind fix, params object[] args)
        {
            list.Add(new CheckIssue { Code = code, Level = lv, Key = "chk" + code, Fix = fix, Args = args });
        }

        // ---- OS ----

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsInfo
        {
            /// <summary>
            /// Must hold the marshalled size of the struct before the call, as RtlGetVersion checks
            /// it.
            /// </summary>
            public int Size;
            public int Major, Minor, Build, Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Csd;
        }

        [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref OsInfo info);

        /// <summary>
        /// Environment.OSVersion 은 응용 프로그램 호환성 매니페스트의 영향을 받으므로 RtlGetVersion 을 먼저 쓴다.
        /// </summary>
        public static Version RealOsVersion()
        {
            try
            {
                var info = new OsInfo { Size = Marshal.SizeOf(typeof(OsInfo)) };
                // A zero status means success; on any other status, or if the call throws,
                // Environment.OSVersion is used.
                if (RtlGetVersion(ref info) == 0) return new Version(info.Major, info.Minor, info.Build);
            }
            catch { }
            return Environment.OSVersion.Version;
        }

        private static void CheckOs(SelfCheckInput inp, List<CheckIssue> list)
        {
            var v = inp.OsVersion ?? RealOsVersion();
            var name = OsName(v);
            // Version 6.0 fails with E201, 6.1 through 6.3 get the E202 warning, and 10 or later
            // passes.
            if (v.Major < 6 || (v.Major == 6 && v.Minor < 1))
                Add(list, "E201", CheckLevel.Fail, RuntimeKind.None, name);
            else if (v.Major == 6)
                Add(list, "E202", CheckLevel.Warn, RuntimeKind.None, name);
        }

        public static string OsName(Version v)
        {
            // Windows 11 still reports major version 10, so build 22000 and above is named as 11.
            if (v.Major >= 10) return v.Build >= 22000 ? "Windows 11" : "Windows 10";
            if (v.Major == 6 && v.Minor == 3) return "Windows 8.1";
            if (v.Major == 6 && v.Minor == 2) return "Windows 8";
            if (v.Major == 6 && v.Minor == 1) return "Windows 7";
            if (v.Major == 6 && v.Minor == 0) return "Windows Vista";
            return "Windows " + v.Major + "." + v.Minor;
        }

        // ---- 런타임 DLL ----

        private static readonly string[] SkipPrefixes = { "api-ms-win-", "ext-ms-" };

        private static void CheckRuntimes(SelfCheckInput inp, List<CheckIssue> list)
        {
            // With no existing client folder there is nothing to scan.
            if (string.IsNullOrEmpty(inp.ClientDir) || !Directory.Exists(inp.ClientDir)) return;
            // A case-insensitive set, so a DLL imported by several binaries is checked only once.
            var imports = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.EnumerateFiles(inp.ClientDir).Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            {
                var nm = Path.GetFileName(f);
                // Of the executables only R2Client.exe is scanned, while every DLL in the
                // top-level folder is.
                if (nm.Equals("R2Client.exe", StringComparison.OrdinalIgnoreCase) || !nm.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    try { foreach (var d in Pe.Imports(f)) imports.Add(d); }
                    catch (Exception e) { Log("pe " + nm + ": " + e.Message); }
            }
            var missing = new Dictionary<RuntimeKind, List<string>>();
            var apis = new List<string>();
            foreach (var dll in imports)
            {
                // API-set names are resolved by the loader rather than found as files, so they are
                // skipped.
                if (SkipPrefixes.Any(p => dll.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
                if (File.Exists(Path.Combine(inp.ClientDir, dll))) continue;  // 클라이언트 폴더에 있다
                var kind = KindOf(dll);
                if (DllPresent(inp, dll, kind)) continue;
                // Unclassified DLLs missing from the system only give a warning, listing at most
                // five names.
                if (kind == RuntimeKind.None) apis.Add(dll);
                else
                {
                    if (!missing.TryGetValue(kind, out var l)) missing[kind] = l = new List<string>();
                    l.Add(dll);
                }
            }
            foreach (var kv in missing)
            {
                // Any kind other than DirectX9, Vc2008 and Vc2010 maps to E104. Each kind yields
                // one issue naming all of its missing DLLs, with Fix set to that kind.
                var code = kv.Key == RuntimeKind.DirectX9 ? "E101" : kv.Key == RuntimeKind.Vc2008 ? "E102"
                    : kv.Key == RuntimeKind.Vc2010 ? "E103" : "E104";
                Add(list, code, CheckLevel.Fail, kv.Key, string.Join(", ", kv.Value));
            }
            if (apis.Count > 0) Add(list, "E109", CheckLevel.Warn, RuntimeKind.None, string.Join(", ", apis.Take(5)));
        }

        public static RuntimeKind KindOf(string dll)
        {
            var d = dll.ToLowerInvariant();
            // Matching is by lowercased prefix or exact name: "D3DX9_43.dll" is DirectX9 and
            // "MSVCP140.dll" is Vc2015.
            if (d.StartsWith("d3dx9_") || d.StartsWith("d3dx10") || d.StartsWith("d3dcompiler_")
                || d.StartsWith("xinput1_") || d.StartsWith("x3daudio") || d.StartsWith("xactengine"))
                return RuntimeKind.DirectX9;
            if (d == "msvcr90.dll" || d == "msvcp90.dll" || d == "mfc90.dll" || d == "msvcm90.dll")
                return RuntimeKind.Vc2008;
            if (d == "msvcr100.dll" || d == "msvcp100.dll" || d == "mfc100.dll")
                return RuntimeKind.Vc2010;
            if (d == "ucrtbase.dll" || d == "vcruntime140.dll" || d == "msvcp140.dll"
                || d == "vcruntime140_1.dll" || d == "mfc140.dll" || d == "concrt140.dll")
                return RuntimeKind.Vc2015;
            return RuntimeKind.None;
        }

        private static bool DllPresent(SelfCheckInput inp, string dll, RuntimeKind kind)
        {
            // When SystemDllExists is supplied, it alone decides for every kind.
            if (inp.SystemDllExists != null) return inp.SystemDllExists(dll);
            if (kind == RuntimeKind.Vc2008)
            {
                // VC9 Runtime 의 본체는 side-by-side 에 설치된다.
                var sxs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS");
                // Any x86 vc90 assembly folder counts as present, without checking the exact DLL
                // name. A failure to enumerate counts as absent.
                try { return Directory.EnumerateDirectories(sxs, "x86_microsoft.vc90.*").Any(); }
                catch { return false; }
            }
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // On 64-bit Windows SysWOW64 is checked first; System32 is checked on every system.
            return File.Exists(Path.Combine(Environment.Is64BitOperatingSystem ? Path.Combine(win, "SysWOW64") : Path.Combine(win, "System32"), dll))
                || File.Exists(Path.Combine(win, "System32", dll));
        }

        // ---- 경로 ----

        private static void CheckPath(SelfCheckInput inp, List<CheckIssue> list)
        {
            if (string.IsNullOrEmpty(inp.ClientDir)) return;
            var full = Path.GetFullPath(inp.ClientDir);
            // Any non-ASCII character in the full path triggers E301.
            if (full.Any(ch => ch > 127))
                Add(list, "E301", CheckLevel.Warn, RuntimeKind.None, full);  // Ansi API 는 해당 코드 페이지로 변환된다.
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (!string.IsNullOrEmpty(pf) && full.StartsWith(pf.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                { Add(list, "E302", CheckLevel.Warn, RuntimeKind.None, full); break; }
            // An unwritable folder is the only Fail this check can raise.
            if (inp.TestWrite && Directory.Exists(full) && !CanWrite(full))
                Add(list, "E303", CheckLevel.Fail, RuntimeKind.None, full);
        }

        public static bool CanWrite(string dir)
        {
            try
            {
                // The .r2update folder is created and left in place; only the uniquely named test
                // file is deleted. Any exception returns false.
                var p = Path.Combine(dir, ".r2update");
                Directory.CreateDirectory(p);
                var t = Path.Combine(p, "write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(t, "ok");
                File.Delete(t);
                return true;
            }
            catch { return false; }
        }

        // ---- 코드 페이지 ----

        [DllImport("kernel32.dll")] private static extern int GetACP();

        public static int ExpectedCodePage(string lang)
        {
            // ko expects 949 (Korean) and ru 1251 (Cyrillic); any other language, null included,
            // expects 936 (Simplified Chinese).
            return lang == "ko" ? 949 : lang == "ru" ? 1251 : 936;
        }

        private static void CheckCodePage(SelfCheckInput inp, List<CheckIssue> list)
        {
            // E401 carries the actual code page first, then the expected one.
            int acp = inp.AnsiCodePage ?? GetACP(), want = ExpectedCodePage(inp.Lang);
            if (acp != want)
                Add(list, "E401", CheckLevel.Warn, RuntimeKind.None, acp, want);
        }

        // ---- 디스크 ----

        private static void CheckDisk(SelfCheckInput inp, List<CheckIssue> list)
        {
            if (string.IsNullOrEmpty(inp.ClientDir)) return;
            var root = Path.GetPathRoot(Path.GetFullPath(inp.ClientDir));
            // DriveInfo is built from the path root, such as "C:\".
            long free = inp.FreeBytes ?? new DriveInfo(root).AvailableFreeSpace;
            // The need is twice the expected bytes plus 512 MiB and never below 1 GiB: NeedBytes
            // of 2 GiB gives 4.5 GiB, and 0 gives 1 GiB.
            long need = Math.Max(1L << 30, inp.NeedBytes * 2 + (512L << 20));
            // Falling short of the need fails, reporting free space and need in GiB to one
            // decimal. Enough space but under 5 GiB only warns.
            if (free < need) Add(list, "E501", CheckLevel.Fail, RuntimeKind.None, root, Math.Round(free / 1073741824.0, 1), Math.Round(need / 1073741824.0, 1));
            else if (free < (5L << 30)) Add(list, "E502", CheckLevel.Warn, RuntimeKind.None, root, Math.Round(free / 1073741824.0, 1));
        }

        private static void CheckMissing(SelfCheckInput inp, List<CheckIssue> list)
        {
            if (inp.MissingFiles == null || inp.MissingFiles.Count == 0) return;
            // The count covers every missing file, but only the first three names are listed.
            Add(list, "E601", CheckLevel.Warn, RuntimeKind.None, inp.MissingFiles.Count, string.Join(", ", inp.MissingFiles.Take(3)));
        }
    }
}
