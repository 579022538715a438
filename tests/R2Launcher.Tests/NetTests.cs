/*
 * Tests the network helpers: Ping.All against real loopback listeners, the URL rule in
 * Net.UrlAllowed, and News.Parse on a small feed for one language.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using R2Launcher.Core;
using Xunit;

namespace R2Launcher.Tests;

public class NetTests
{
    [Fact]
    public void PingTimesAListeningRelayAndMarksAClosedOne()
    {
        var open = new TcpListener(IPAddress.Loopback, 0); open.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0); closed.Start();
        // The port is taken and then released, so nothing should listen on it. Ping.All must
        // report that relay as -1.
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port; closed.Stop();
        try
        {
            var ms = Ping.All(new[] {
                new Relay { Id = "up", Host = "localhost", Port = ((IPEndPoint)open.LocalEndpoint).Port },
                new Relay { Id = "down", Host = "localhost", Port = closedPort } });
            Assert.InRange(ms["up"], 0, 2000);
            Assert.Equal(-1, ms["down"]);
        }
        finally { open.Stop(); }
    }

    [Theory]
    [InlineData("https://example.com/news", true)]
    [InlineData("http://127.0.0.1:8080/x", true)]
    [InlineData("http://example.com/x", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("/news/zh.json", false)]
    public void OnlyHttpsOrLoopbackHttpIsAllowed(string url, bool allowed)
    {
        // Only https, or http to a loopback address, is allowed. Plain http to another host, file
        // URLs and relative paths are refused.
        Assert.Equal(allowed, Net.UrlAllowed(url));
    }

    [Fact]
    public void NewsFeedIsReadForOneLanguage()
    {
        var json = "[{\"tag\":\"tagEvent\",\"title\":\"冬季活动\",\"date\":\"12-10\",\"url\":\"zh/winter.html\"},"
                 + "{\"tag\":\"weird\",\"title\":\"公告\",\"url\":\"https://other.example/a\"},{\"title\":\"第三条\"}]";
        var items = News.Parse(Encoding.UTF8.GetBytes(json), "zh", "https://cdn.example/news/zh.json", 2);
        Assert.Equal(2, items.Count);
        Assert.Equal("tagEvent", items[0].Tag);
        Assert.Equal("冬季活动", items[0].Title["zh"]);
        Assert.Equal("https://cdn.example/news/zh/winter.html", items[0].Url);
        Assert.Equal("tagInfo", items[1].Tag);
        Assert.Equal("https://other.example/a", items[1].Url);
    }
}
