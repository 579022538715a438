/*
 * Tests SelfCheck.Run on a SelfCheckInput that describes a healthy machine unless a test changes
 * it. It also tests the runtime URL override rule and the scrubbed diagnostics zip. Each issue
 * carries a code, a level and message arguments, and for a missing runtime DLL it also carries the
 * runtime that fixes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using R2Launcher.Core;
using Xunit;

namespace R2Launcher.Tests;

public class SelfCheckTests
{
    static SelfCheckInput Input(string dir)
    {
        // The baseline is Windows 10 build 19045, code page 949 for language ko, every system DLL
        // present and 100 GiB free (100L << 30).
        return new SelfCheckInput { ClientDir = dir, Lang = "ko", OsVersion = new Version(10, 0, 19045), AnsiCodePage = 949, SystemDllExists = d => true, FreeBytes = 100L << 30 };
    }

    [Fact]
    public void HealthyMachineHasNoIssues()
    {
        using var t = new TempDir();
        Assert.Empty(SelfCheck.Run(Input(t.Path)));
    }

    [Fact]
    public void FailuresComeBeforeWarningsWithTheirArguments()
    {
        using var t = new TempDir();
        var inp = Input(t.Path);
        inp.OsVersion = new Version(6, 1, 7601);
        inp.AnsiCodePage = 936;
        inp.NeedBytes = 2L << 30;
        inp.FreeBytes = 3L << 30;
        inp.MissingFiles = new List<string> { "a.dll", "b.dll", "c.dll", "d.dll" };
        var issues = SelfCheck.Run(inp);
        // Windows 6.1, code page 936 instead of 949, the 2 GiB need with 3 GiB free, and four
        // missing files each give one issue. The first issue must be a Fail.
        Assert.Equal(new[] { "E501", "E202", "E401", "E601" }, issues.Select(i => i.Code));
        Assert.Equal(CheckLevel.Fail, issues[0].Level);
        Assert.Equal(4.5, issues[0].Args[2]);
        Assert.Equal(new object[] { 936, 949 }, issues[2].Args);
        // Four missing files are reported as the count 4 plus only the first three names, joined
        // by comma and space.
        Assert.Equal(new object[] { 4, "a.dll, b.dll, c.dll" }, issues[3].Args);
    }

    [Fact]
    public void ClientImportingAMissingRuntimeDllFailsWithItsRuntimeFix()
    {
        using var t = new TempDir();
        // R2Client.exe imports mscoree.dll; the name is swapped for one of the same length.
        // Latin-1 maps every byte to one char and back, so only the name changes.
        var latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
        string exe = latin1.GetString(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "R2Client.exe")));
        File.WriteAllBytes(t["R2Client.exe"], latin1.GetBytes(exe.Replace("mscoree.dll", "msvcr90.dll")));
        var inp = Input(t.Path);
        // Only the swapped name is reported missing, so the single issue is E102 naming it, with
        // Vc2008 as its fix.
        inp.SystemDllExists = d => d != "msvcr90.dll";
        var issue = Assert.Single(SelfCheck.Run(inp));
        Assert.Equal("E102 Fail msvcr90.dll", issue.ToString());
        Assert.Equal(RuntimeKind.Vc2008, issue.Fix);
    }

    [Fact]
    public void RuntimeOverrideUrlThatIsNotAllowedIsIgnored()
    {
        // With no override the pinned URL is used. Plain http, a look-alike host and a non-URL
        // must each leave it unchanged.
        string pinned = RuntimePackage.For(RuntimeKind.Vc2015, null).Url;
        foreach (var url in new[] { "http://aka.ms/vc.exe", "https://aka.ms.example.net/vc.exe", "not a url" })
            Assert.Equal(pinned, RuntimePackage.For(RuntimeKind.Vc2015, new Dictionary<string, string> { { "vc2015", url } }).Url);
    }

    [Fact]
    public void OldWindowsFailsAndLowDiskOnlyWarns()
    {
        using var t = new TempDir();
        var inp = Input(t.Path);
        inp.OsVersion = new Version(6, 0, 6002);
        inp.FreeBytes = 4L << 30;
        // Windows 6.0 gives E201 at Fail. 4 GiB free gives only the E502 warning, where the
        // baseline 100 GiB gives none.
        Assert.Equal(new[] { "E201:Fail", "E502:Warn" }, SelfCheck.Run(inp).Select(i => i.Code + ":" + i.Level));
    }

    [Fact]
    public void DiagnosticsAreScrubbedAndZipped()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Scrub replaces the home folder with %USERPROFILE%, masks the values after password= and
        // Token: (written back as Token=***), and cuts a 64-character run to six characters and an
        // ellipsis.
        string s = Diagnostics.Scrub(home + "/R2 password=hunter2 Token: abc sha " + new string('a', 64));
        Assert.Equal("%USERPROFILE%/R2 password=*** Token=*** sha aaaaaa…", s);

        using var t = new TempDir();
        File.WriteAllLines(t["error.log"], Enumerable.Range(0, 400).Select(i => "line " + i));
        var issue = new CheckIssue { Code = "E401", Level = CheckLevel.Warn, Args = new object[] { 1252, 936 } };
        string zip = Diagnostics.Build(t["out"], new[] { issue }, new Dictionary<string, string> { { "client-dir", home + "/R2" } }, t["error.log"]);
        using var z = ZipFile.OpenRead(zip);
        string Read(string n) { using var r = new StreamReader(z.GetEntry(n).Open()); return r.ReadToEnd(); }
        Assert.Equal("E401 Warn 1252, 936", Read("selfcheck.txt").Trim());
        Assert.Equal("client-dir: %USERPROFILE%/R2", Read("system.txt").Trim());
        Assert.StartsWith("line 100\r\n", Read("error-log.txt"));
    }
}
