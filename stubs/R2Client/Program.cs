// STAND-IN for the game client R2Client.exe, which is not part of this code. It records what the
// launcher handed it: its argument and the server, port and language lines of R2.cfg in its
// working folder, appended to R2Client.log there. Then it exits.
using System;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var cfg = File.Exists("R2.cfg") ? File.ReadAllLines("R2.cfg") : new string[0];
        var keep = cfg.Where(l => new[] { "server", "port", "language" }.Contains(l.Split('=')[0].Trim().ToLowerInvariant()));
        File.AppendAllText("R2Client.log", DateTime.Now.ToString("s") + " args=[" + string.Join("] [", args) + "] " + string.Join(" ", keep) + Environment.NewLine);
        return 0;
    }
}
