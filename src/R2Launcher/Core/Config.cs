using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace R2Launcher.Core;

/// <summary>
/// The signed launcher config: version, manifest, sources, relays, news and links.
/// </summary>
public sealed class LauncherConfig
{
    public long Serial;
    public string Version;
    public string ManifestName;
    public string ManifestSha256;
    public string NewsUrl;                  // may hold {lang}
    public bool Maintenance;
    public string Fallback;                 // relay id
    public List<Relay> Relays = new List<Relay>();
    public List<NewsItem> News = new List<NewsItem>();
    public Dictionary<string, string> Links = new Dictionary<string, string>();      // news, forgot, register
    public Dictionary<string, string> Runtimes = new Dictionary<string, string>();   // dx9, vc2008, vc2010, vc2015

    // each source with its regions; null regions serve every region
    readonly List<KeyValuePair<Source, string[]>> sources = new List<KeyValuePair<Source, string[]>>();

    public IEnumerable<Source> SourcesFor(string region)
    {
        return sources.Where(s => s.Value == null || s.Value.Contains(region, StringComparer.OrdinalIgnoreCase)).Select(s => s.Key);
    }

    public static LauncherConfig Parse(byte[] data)
    {
        var root = (Dictionary<string, object>)Manifest.Json().DeserializeObject(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
        var c = new LauncherConfig
        {
            Serial = Convert.ToInt64(root["serial"]),
            Version = Str(root, "version"),
            ManifestName = Str(root, "manifest_name"),
            ManifestSha256 = Str(root, "manifest_sha256"),
            NewsUrl = Str(root, "news_url"),
            Maintenance = root.TryGetValue("maintenance", out var m) && m is bool && (bool)m,
            Fallback = Str(root, "fallback"),
        };
        foreach (var s in List(root, "sources"))
            c.sources.Add(new KeyValuePair<Source, string[]>(new Source { Id = Str(s, "id"), Base = Str(s, "base") },
                s.TryGetValue("regions", out var r) && r is object[] ? ((object[])r).Select(x => x as string).ToArray() : null));
        foreach (var r in List(root, "relays"))
            c.Relays.Add(new Relay { Id = Str(r, "id"), Key = Str(r, "key"), Tag = Str(r, "tag"), Host = Str(r, "host"), Port = Convert.ToInt32(r["port"]) });
        foreach (var n in List(root, "news"))
        {
            var item = new NewsItem { Tag = Str(n, "tag"), Date = Str(n, "date"), Url = Str(n, "url") };
            Map(n, "title", item.Title);
            c.News.Add(item);
        }
        Map(root, "links", c.Links);
        Map(root, "runtimes", c.Runtimes);
        return c;
    }

    internal static string Str(Dictionary<string, object> d, string key) { return d.TryGetValue(key, out var v) ? v as string : null; }

    static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> d, string key)
    {
        return d.TryGetValue(key, out var v) && v is object[] ? ((object[])v).OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
    }

    static void Map(Dictionary<string, object> d, string key, Dictionary<string, string> to)
    {
        if (d.TryGetValue(key, out var v) && v is Dictionary<string, object>)
            foreach (var kv in (Dictionary<string, object>)v) to[kv.Key] = kv.Value as string;
    }
}

/// <summary>
/// Loads the config from the first URL that serves one signed with the public key (URL + ".sig"
/// holds the base64 signature). The accepted config is kept in dataDir and used when no URL
/// answers; a config older than the kept one is refused.
/// </summary>
public sealed class ConfigLoader
{
    public readonly List<string> Errors = new List<string>();
    readonly string publicKey, dataDir;
    readonly List<string> urls;

    public ConfigLoader(string publicKey, IEnumerable<string> urls, string dataDir)
    {
        this.publicKey = publicKey; this.urls = urls.ToList(); this.dataDir = dataDir;
    }

    string KeptFile { get { return Path.Combine(dataDir, "config.json"); } }

    public LauncherConfig Load()
    {
        LauncherConfig kept = null;
        try
        {
            if (File.Exists(KeptFile))
            {
                kept = Verified(File.ReadAllBytes(KeptFile), File.ReadAllText(KeptFile + ".sig"));
                if (kept == null) Errors.Add("kept config: bad signature");
            }
        }
        catch (Exception e) { Errors.Add("kept config: " + e.Message); }
        foreach (var url in urls)
        {
            try
            {
                byte[] data = Downloader.GetBytes(url, 10000, "R2Launcher/0.2");
                string sig = Encoding.ASCII.GetString(Downloader.GetBytes(url + ".sig", 10000, "R2Launcher/0.2"));
                var c = Verified(data, sig);
                if (c == null) { Errors.Add(url + ": bad signature"); continue; }
                if (kept != null && c.Serial < kept.Serial) { Errors.Add(url + ": serial " + c.Serial + " is older than " + kept.Serial); continue; }
                Directory.CreateDirectory(dataDir);
                File.WriteAllBytes(KeptFile, data);
                File.WriteAllText(KeptFile + ".sig", sig);
                return c;
            }
            catch (Exception e) { Errors.Add(url + ": " + e.Message); }
        }
        return kept;
    }

    LauncherConfig Verified(byte[] data, string sig)
    {
        return Sign.Verify(data, Convert.FromBase64String(sig.Trim()), publicKey) ? LauncherConfig.Parse(data) : null;
    }
}
