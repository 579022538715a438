/*
 * Builds a support zip containing a self-check report, a key/value system summary and, when
 * present, the tail of an error log. Each text goes through Scrub before Put writes it as a UTF-8
 * entry without a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace R2Launcher.Core;

/// <summary>
/// Diagnostics bundle: a single zip the user can send for support. Every string we
/// write is scrubbed of user-profile/username paths, long hex login tokens and any
/// "password=..." style pairs.
/// </summary>
public static class Diagnostics
{
    public static string Build(string outDir, IEnumerable<CheckIssue> issues,
        IDictionary<string, string> info, string errorLogPath)
    {
        Directory.CreateDirectory(outDir);
        // The name includes the local time to the second, and FileMode.CreateNew throws if a zip
        // with that name already exists, so a second build in the same second into the same folder
        // fails.
        string zip = Path.Combine(outDir, "R2-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
        using (var fs = new FileStream(zip, FileMode.CreateNew))
        using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            var report = new StringBuilder();
            foreach (var i in issues) report.AppendLine(i.ToString());
            if (report.Length == 0) report.AppendLine("all checks passed");
            Put(z, "selfcheck.txt", Scrub(report.ToString()));
            var s = new StringBuilder();
            foreach (var kv in info) s.AppendLine(kv.Key + ": " + kv.Value);
            Put(z, "system.txt", Scrub(s.ToString()));
            if (!string.IsNullOrEmpty(errorLogPath) && File.Exists(errorLogPath))
            {
                var l = File.ReadAllLines(errorLogPath);
                // Only the last 300 lines are kept: a 1000-line log skips 700, while a 120-line
                // log gives a negative count that Math.Max turns into 0.
                Put(z, "error-log.txt", Scrub(string.Join("\r\n", l.Skip(Math.Max(0, l.Length - 300)))));
            }
        }
        return zip;
    }

    private static void Put(ZipArchive z, string name, string text)
    {
        using (var w = new StreamWriter(z.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            w.Write(text);
    }

    public static string Scrub(string s)
    {
        if (s == null) return "";
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home)) s = s.Replace(home, "%USERPROFILE%");
        s = Regex.Replace(s, @"(?m)^.*TLC0761JRQPL1FFI414N.*$", "[removed: login ticket line]");
        // Hex runs of 32 or more characters between word boundaries keep only their first 6
        // characters, followed by an ellipsis.
        s = Regex.Replace(s, @"\b[0-9a-fA-F]{32,}\b", m => m.Value.Substring(0, 6) + "…");
        // The key keeps its original case but the separator becomes '=', so "Token: abc" turns
        // into "Token=***".
        s = Regex.Replace(s, @"(?i)(password|passwd|pwd|secret|token)\s*[=:]\s*\S+", "$1=***");
        return s;
    }
}
