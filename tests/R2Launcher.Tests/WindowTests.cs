/*
 * Runs the launcher demo and a patch server as separate processes and checks their exit codes and
 * the files they leave behind. Exe builds the start info for each platform, and Run waits under a
 * timeout. The self-test case starts the server first, waits for its live.json line, then runs the
 * launcher against it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace R2Launcher.Tests;

/// <summary>
/// The launcher window as a process: under Mono with Xvfb here, directly on Windows.
/// </summary>
public class WindowTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    static ProcessStartInfo Exe(string exe, string args, bool display)
    {
        if (Windows) return new ProcessStartInfo(exe, args) { UseShellExecute = false };
        string mono = "mono \"" + exe + "\" " + args;
        // Off Windows a run with a display goes through xvfb-run on a 1280x800, 24-bit screen.
        // Without a display, Substring(5) drops the leading "mono " so the quoted exe and args
        // become mono's own arguments.
        return display ? new ProcessStartInfo("xvfb-run", "-a -s \"-screen 0 1280x800x24\" " + mono) { UseShellExecute = false }
                       : new ProcessStartInfo("mono", mono.Substring(5)) { UseShellExecute = false };
    }

    static int Run(string exe, string args, int timeoutMs)
    {
        using var p = Process.Start(Exe(exe, args, true));
        // A process that overruns is killed, ignoring any failure to kill, and the args go into
        // the exception so the stuck mode is named.
        if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException(args); }
        return p.ExitCode;
    }

    [Fact]
    public void ShotWritesEveryPoseInEveryLanguage()
    {
        using var t = new TempDir();
        Assert.Equal(0, Run(Path.Combine(Bin, "R2LauncherDemo.exe"), "--shot \"" + t.Path + "\"", 300000));
        Assert.False(File.Exists(t["error.txt"]));
        var files = Directory.GetFiles(t.Path, "*.png").Select(Path.GetFileName).ToList();
        // 54 images are 18 poses in each of three languages, checked per name prefix below.
        Assert.Equal(54, files.Count);
        foreach (var lang in new[] { "zh", "ko", "ru" })
            Assert.Equal(18, files.Count(f => f.StartsWith(lang + "-")));
    }

    [Fact]
    public void SoakWalksTheDemoMenuAndEndsByItself()
    {
        Assert.Equal(0, Run(Path.Combine(Bin, "R2LauncherDemo.exe"), "--soak 7", 120000));
    }

    [Fact]
    public void SelfTestInstallsFromThePatchServerAndStartsTheClient()
    {
        using var t = new TempDir();
        Util.Write(t["files/R2Client.exe"], File.ReadAllBytes(Path.Combine(Bin, "R2Client.exe")));
        Util.Rfs(t["files/gui/gui.rfs"], ("a.dds", Util.Bytes(200000, 21)), ("b.dds", Util.Bytes(1000, 22)));
        // The launcher reads live.json beside its exe, so it runs from a folder of its own.
        foreach (var f in new[] { "R2LauncherDemo.exe", "R2Launcher.dll", "BouncyCastle.Cryptography.dll" })
            Util.Write(t["app/" + f], File.ReadAllBytes(Path.Combine(Bin, f)));
        var psi = Exe(Path.Combine(Bin, "PatchServer.exe"), "\"" + t["files"] + "\" \"" + t["srv"] + "\" --live \"" + t["app/live.json"] + "\"", false);
        // Output is redirected so the test can read the server's lines until it reports live.json.
        psi.RedirectStandardOutput = true;
        using var server = Process.Start(psi);
        try
        {
            string line;
            // The loop also stops at end of output, so NotNull fails the test if that line never
            // came; the launcher runs only after it.
            while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("live.json")) { }
            Assert.NotNull(line);
            Assert.Equal(0, Run(t["app/R2LauncherDemo.exe"], "--selftest \"" + t["out"] + "\"", 300000));
            // The launch returns to Ready after 2.5 s and the self-test ends 3.5 s after it.
            string result = File.ReadAllText(t["out/result.txt"]);
            Assert.Contains(" state Launching", result);
            // Carriage returns are stripped so the check passes with either line-ending style.
            Assert.Contains("final state Ready\n", result.Replace("\r", ""));
            // The installed copy under srv/client must match the source archive byte for byte.
            Assert.Equal(File.ReadAllBytes(t["files/gui/gui.rfs"]), File.ReadAllBytes(t["srv/client/gui/gui.rfs"]));
            Assert.Contains("args=[tester01|pw-123] server=127.0.0.1", File.ReadAllText(t["srv/client/R2Client.log"]));
            Assert.Contains("language=", File.ReadAllText(t["srv/client/R2.cfg"]));
            Assert.True(new R2Launcher.Core.AccountStore(t["srv/data"]).HasPassword("tester01"));
        }
        finally { try { server.Kill(); } catch { } }
    }
}
