using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace R2Launcher.Core;

/// <summary>
/// The game client: is it running, its R2.cfg settings, and starting it with an account.
/// </summary>
public static class Game
{
    public static bool ClientRunning(string dir)
    {
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int self = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                // The launcher itself may lie in the client folder, so it is not counted.
                if (p.Id == self) continue;
                // Processes of other users or of a different bitness can't be read, and are skipped.
                try { if (p.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Exception) { }
            }
        return false;
    }

    /// <summary>
    /// The client takes "account|password" as one argument, so the account may hold neither '|'
    /// nor ':', and the password no '|'. why is "empty" or "chars".
    /// </summary>
    public static bool ValidAccount(string user, string pass, out string why)
    {
        why = null;
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) why = "empty";
        else if (user.IndexOfAny(new[] { '|', ':' }) >= 0 || pass.IndexOf('|') >= 0) why = "chars";
        return why == null;
    }

    public static void WriteServer(string dir, string host, int port) { Set(dir, "server", host); Set(dir, "port", port.ToString()); }

    public static void WriteLanguage(string dir, string lang) { Set(dir, "language", lang); }

    /// <summary>
    /// Sets "key=value" in dir/R2.cfg, keeping the other lines.
    /// </summary>
    static void Set(string dir, string key, string value)
    {
        string f = Path.Combine(dir, "R2.cfg");
        var lines = File.Exists(f) ? File.ReadAllLines(f).ToList() : new System.Collections.Generic.List<string>();
        int i = lines.FindIndex(l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) lines[i] = key + "=" + value; else lines.Add(key + "=" + value);
        File.WriteAllLines(f, lines);
    }

    public static Process Launch(string dir, string user, string pass, string exe)
    {
        // Quoted so the pair stays one argument: backslashes before a quote, and at the end, are
        // doubled and the quote escaped.
        string arg = Regex.Replace(user + "|" + pass, @"(\\*)""", @"$1$1\""");
        arg = "\"" + Regex.Replace(arg, @"(\\+)$", "$1$1") + "\"";
        return Process.Start(new ProcessStartInfo(Path.Combine(dir, exe), arg) { WorkingDirectory = dir, UseShellExecute = false });
    }
}
