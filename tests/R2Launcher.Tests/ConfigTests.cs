/*
 * Checks ConfigLoader end to end. A config is serialized, signed with a key pair made once for the
 * class, served from a folder by MiniHttp, and loaded with the public key. The tests cover parsing
 * of each section and refusal of a changed file or a foreign key. They also cover the copy kept in
 * the data folder, which outranks an older serial and is used when no URL answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using R2Launcher.Core;
using Xunit;

namespace R2Launcher.Tests;

public class ConfigTests
{
    static string pub, priv;
    static ConfigTests() { Sign.GenerateKey(out pub, out priv); }

    /// <summary>
    /// Builds signed-ready config bytes whose serial is the argument and whose version is "v" plus
    /// the serial. Every other section stays fixed so the assertions can name exact values.
    /// </summary>
    static byte[] Config(long serial)
    {
        return Encoding.UTF8.GetBytes(Manifest.Json().Serialize(new Dictionary<string, object>
        {
            { "serial", serial }, { "version", "v" + serial }, { "manifest_name", "manifest.json" }, { "manifest_sha256", "00ff" },
            { "news_url", "https://news.example/{lang}.json" }, { "maintenance", true }, { "fallback", "msk" },
            { "sources", new object[] {
                new Dictionary<string, object> { { "id", "cn" }, { "base", "https://cn.example/" }, { "regions", new[] { "cn" } } },
                new Dictionary<string, object> { { "id", "all" }, { "base", "https://all.example/" } } } },
            { "relays", new object[] { new Dictionary<string, object> { { "id", "msk" }, { "key", "nodeMSK" }, { "host", "localhost" }, { "port", 7001 } } } },
            { "news", new object[] { new Dictionary<string, object> { { "tag", "tagEvent" }, { "title", new Dictionary<string, object> { { "ko", "이벤트" } } } } } },
            { "links", new Dictionary<string, object> { { "forgot", "https://x.example/{lang}" } } },
            { "runtimes", new Dictionary<string, object> { { "dx9", "https://download.microsoft.com/dx.exe" } } },
        }));
    }

    /// <summary>
    /// The signature is written as base64 text in config.json.sig next to config.json.
    /// </summary>
    static void Publish(string www, byte[] config, string key)
    {
        Util.Write(Path.Combine(www, "config.json"), config);
        File.WriteAllText(Path.Combine(www, "config.json.sig"), Convert.ToBase64String(Sign.SignData(config, key)));
    }

    [Fact]
    public void SignedConfigIsAcceptedParsedAndKept()
    {
        using var t = new TempDir();
        Publish(t["www"], Config(5), priv);
        using var http = new MiniHttp(t["www"]);
        // The first URL points at port 1 on loopback, where nothing is expected to listen. The
        // load succeeds only if the loader moves on to the second URL.
        var c = new ConfigLoader(pub, new[] { "http://127.0.0.1:1/none.json", http.Url + "config.json" }, t["data"]).Load();
        Assert.Equal(5, c.Serial);
        Assert.Equal("v5", c.Version);
        Assert.True(c.Maintenance);
        Assert.Equal("msk", c.Fallback);
        Assert.Equal(7001, c.Relays.Single().Port);
        Assert.Equal("이벤트", c.News.Single().Title["ko"]);
        // Source cn lists region cn, so only cn gets it. Source all has no regions and is offered
        // for every region, in the order listed.
        Assert.Equal(new[] { "cn", "all" }, c.SourcesFor("cn").Select(s => s.Id));
        Assert.Equal(new[] { "all" }, c.SourcesFor("ru").Select(s => s.Id));
        var dx = RuntimePackage.For(RuntimeKind.DirectX9, c.Runtimes);
        Assert.Equal("https://download.microsoft.com/dx.exe", dx.Url);
        Assert.True(File.Exists(Path.Combine(t["data"], "config.json")));
    }

    [Fact]
    public void TamperedConfigOrWrongKeyIsRefused()
    {
        using var t = new TempDir();
        var data = Config(5);
        Publish(t["www"], data, priv);
        // One byte near the end is overwritten after signing, so the published signature no longer
        // matches the bytes served.
        data[data.Length - 2] = (byte)' ';
        Util.Write(Path.Combine(t["www"], "config.json"), data);
        using var http = new MiniHttp(t["www"]);
        var loader = new ConfigLoader(pub, new[] { http.Url + "config.json" }, t["data"]);
        Assert.Null(loader.Load());
        Assert.Contains(loader.Errors, e => e.Contains("signature"));

        Publish(t["www"], Config(5), priv);
        Sign.GenerateKey(out var otherPub, out _);
        // A correctly signed file must still be refused under a freshly generated public key.
        Assert.Null(new ConfigLoader(otherPub, new[] { http.Url + "config.json" }, t["data"]).Load());
    }

    [Fact]
    public void OlderSerialIsRefusedAndKeptConfigIsUsedWhenServerIsGone()
    {
        using var t = new TempDir();
        Publish(t["www"], Config(5), priv);
        var http = new MiniHttp(t["www"]);
        string url = http.Url + "config.json";
        Assert.Equal(5, new ConfigLoader(pub, new[] { url }, t["data"]).Load().Serial);

        Publish(t["www"], Config(4), priv);
        var loader = new ConfigLoader(pub, new[] { url }, t["data"]);
        // Serial 4 is validly signed but lower than the kept serial 5. The kept config wins, and
        // an error mentioning older is recorded.
        Assert.Equal(5, loader.Load().Serial);
        Assert.Contains(loader.Errors, e => e.Contains("older"));

        http.Dispose();
        loader = new ConfigLoader(pub, new[] { url }, t["data"]);
        // With the server stopped no URL answers. Load still returns the kept serial 5 and records
        // errors instead of failing.
        Assert.Equal(5, loader.Load().Serial);
        Assert.NotEmpty(loader.Errors);
    }
}
