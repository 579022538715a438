/*
 * Tests AccountStore in a temporary folder. The single file it saves must not contain a password
 * in plain text. A new store must read back names, passwords and the last account, and lookups and
 * Forget ignore case. A file that cannot be parsed gives an empty store with no last account.
 */
using System.IO;
using R2Launcher.Core;
using Xunit;

namespace R2Launcher.Tests;

public class AccountStoreTests
{
    [Fact]
    public void AccountsRoundTripWithoutPlainPasswords()
    {
        using var t = new TempDir();
        var s = new AccountStore(t.Path);
        s.Remember("Player01", "s3cret-Pass");
        s.Remember("ranger", null);
        s.Last = "Player01";
        s.Save();
        Assert.DoesNotContain("s3cret-Pass", File.ReadAllText(Directory.GetFiles(t.Path)[0]));

        s = new AccountStore(t.Path);
        // Saved as Player01 but looked up as player01.
        Assert.Equal("s3cret-Pass", s.Password("player01"));
        Assert.False(s.HasPassword("ranger"));
        Assert.Null(s.Password("ranger"));
        Assert.Equal("Player01", s.Last);
        s.Forget("PLAYER01");
        Assert.Equal(new[] { "ranger" }, s.Items.Keys);
    }

    [Fact]
    public void UnreadableFileGivesAnEmptyStore()
    {
        using var t = new TempDir();
        new AccountStore(t.Path).Save();
        File.WriteAllText(Directory.GetFiles(t.Path)[0], "{not json");
        var s = new AccountStore(t.Path);
        Assert.Empty(s.Items);
        Assert.Null(s.Last);
    }
}
