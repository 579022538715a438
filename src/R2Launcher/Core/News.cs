using System;
using System.Collections.Generic;
using System.Text;

namespace R2Launcher.Core;

/// <summary>One notice. Tag is a text key: tagMaint, tagUpdate, tagEvent or tagInfo.</summary>
public sealed class NewsItem
{
    public string Tag;
    public Dictionary<string, string> Title = new Dictionary<string, string>();   // language code -> title
    public string Date;
    public string Url;
}

public static class News
{
    static readonly string[] Tags = { "tagMaint", "tagUpdate", "tagEvent", "tagInfo" };

    /// <summary>
    /// Reads a UTF-8 JSON array of {tag, title, date, url} fetched from url for one language.
    /// </summary>
    public static List<NewsItem> Parse(byte[] data, string lang, string url, int max)
    {
        var list = new List<NewsItem>();
        foreach (Dictionary<string, object> d in (object[])Manifest.Json().DeserializeObject(Encoding.UTF8.GetString(data).TrimStart('\uFEFF')))
        {
            if (list.Count >= max) break;
            var n = new NewsItem { Tag = LauncherConfig.Str(d, "tag"), Date = LauncherConfig.Str(d, "date"), Url = LauncherConfig.Str(d, "url") };
            if (Array.IndexOf(Tags, n.Tag) < 0) n.Tag = "tagInfo";
            n.Title[lang] = LauncherConfig.Str(d, "title") ?? "";
            // A relative link is taken as relative to the feed.
            Uri u;
            if (n.Url != null && Uri.TryCreate(new Uri(url), n.Url, out u)) n.Url = u.AbsoluteUri;
            list.Add(n);
        }
        return list;
    }
}
