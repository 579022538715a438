/*
 * Tests Game. ValidAccount reports null, empty or chars as the reason. WriteServer and
 * WriteLanguage edit R2.cfg in place. Launch runs an R2Client.exe copied from the test output
 * folder, whose log echoes the arguments and settings it received.
 */
using System;
using System.IO;
using R2Launcher.Core;
using Xunit;

namespace R2Launcher.Tests;

public class GameTests
{
    [Theory]
    [InlineData("player01", "pw:ok", true, null)]
    [InlineData("", "pw", false, "empty")]
    [InlineData("a|b", "pw", false, "chars")]
    [InlineData("ab", "p|w", false, "chars")]
    public void AccountRules(string user, string pass, bool ok, string why)
    {
        Assert.Equal(ok, Game.ValidAccount(user, pass, out var got));
        Assert.Equal(why, got);
    }

    [Fact]
    public void ServerAndLanguageAreSetInR2CfgKeepingOtherLines()
    {
        using var t = new TempDir();
        Game.WriteServer(t.Path, "10.0.0.1", 7000);
        File.WriteAllLines(t["R2.cfg"], new[] { "videocard=1", "Server = old", "width=1024" });
        Game.WriteServer(t.Path, "relay.local", 7101);
        Game.WriteLanguage(t.Path, "ko");
        // The existing "Server = old" line is matched despite its case and spacing and is
        // rewritten in place. port and language were not present, so they are appended in the
        // order written.
        Assert.Equal(new[] { "videocard=1", "server=relay.local", "width=1024", "port=7101", "language=ko" }, File.ReadAllLines(t["R2.cfg"]));
    }

    [Fact]
    public void LaunchStartsTheClientInItsFolderWithTheAccountAsOneArgument()
    {
        using var t = new TempDir();
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "R2Client.exe"), t["R2Client.exe"]);
        Game.WriteServer(t.Path, "127.0.0.1", 7101);
        using (var p = Game.Launch(t.Path, "tester01", "p w\"x\\", "R2Client.exe")) Assert.True(p.WaitForExit(20000));
        var log = File.ReadAllText(t["R2Client.log"]);
        // User and password arrive as one argument joined by |, with the space, quote and
        // backslash intact.
        Assert.Contains("args=[tester01|p w\"x\\] server=127.0.0.1 port=7101", log);
    }
}
