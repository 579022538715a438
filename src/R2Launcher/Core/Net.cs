using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace R2Launcher.Core;

public static class Net
{
    /// <summary>
    /// Only absolute https URLs pass, or http to a loopback host (a server on this machine).
    /// </summary>
    public static bool UrlAllowed(string url)
    {
        Uri u;
        return Uri.TryCreate(url, UriKind.Absolute, out u)
            && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
    }
}

/// <summary>A game relay the client connects to. Key is a text key such as "nodeHK".</summary>
public sealed class Relay
{
    public string Id;
    public string Key;
    public string Tag;
    public string Host;
    public int Port;
}

public static class Ping
{
    const int TimeoutMs = 2000;

    /// <summary>
    /// TCP connect time in ms to every relay at once; -1 when it can't be reached in time.
    /// </summary>
    public static Dictionary<string, int> All(IEnumerable<Relay> relays)
    {
        var list = relays.ToList();
        var tasks = list.Select(One).ToArray();
        Task.WaitAll(tasks);
        var res = new Dictionary<string, int>();
        for (int i = 0; i < list.Count; i++) res[list[i].Id] = tasks[i].Result;
        return res;
    }

    static async Task<int> One(Relay r)
    {
        try
        {
            using (var c = new TcpClient())
            {
                var sw = Stopwatch.StartNew();
                var connect = c.ConnectAsync(r.Host, r.Port);
                if (await Task.WhenAny(connect, Task.Delay(TimeoutMs)).ConfigureAwait(false) != connect) return -1;
                await connect.ConfigureAwait(false);
                return (int)sw.ElapsedMilliseconds;
            }
        }
        catch (Exception) { return -1; }
    }
}
