/*
 * Exercises Downloader against MiniHttp servers that serve blobs from a folder and can cut, fail
 * or throttle responses. Each test stores a blob with Util.Blob, which returns its SHA-256, then
 * fetches it by hash and size into an output path. It checks the bytes and each server's Served
 * counter, which is how resume, retry and source switching are told apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using R2Launcher.Core;
using Xunit;

namespace R2Launcher.Tests;

public class DownloaderTests
{
    /// <summary>
    /// Adds one Source per server in argument order, with ids s0, s1 and so on. The assertions on
    /// Served rely on the first server being used first.
    /// </summary>
    internal static Downloader For(params MiniHttp[] servers)
    {
        var d = new Downloader();
        for (int i = 0; i < servers.Length; i++) d.Sources.Add(new Source { Id = "s" + i, Base = servers[i].Url });
        return d;
    }

    [Fact]
    public void CutDownloadIsResumedWithARangeRequest()
    {
        using var t = new TempDir();
        var data = Util.Bytes(100000, 1);
        string sha = Util.Blob(t["www"], data);
        // The server drops the connection after 60000 of the 100000 bytes. The fetch must still
        // finish on the same source with no switch reported.
        using var main = new MiniHttp(t["www"]) { CutAfterBytes = 60000 };
        var d = For(main);
        var switched = new List<string>();
        d.OnSourceSwitch = (a, b, why) => switched.Add(b.Id);
        d.Fetch(sha, data.Length, t["out/blob"], CancellationToken.None);
        Assert.Equal(data, File.ReadAllBytes(t["out/blob"]));
        Assert.Empty(switched);
        // A restart instead of a resume would have served the whole file again.
        Assert.True(main.Served < data.Length, "served " + main.Served);
    }

    [Fact]
    public void FailedRequestsAreRetriedOnTheSameSource()
    {
        using var t = new TempDir();
        var data = Util.Bytes(5000, 2);
        string sha = Util.Blob(t["www"], data);
        // Two failed requests stay below the switching threshold, so main serves all 5000 bytes
        // and the mirror none.
        using var main = new MiniHttp(t["www"]) { FailFirstN = 2 };
        using var mirror = new MiniHttp(t["www"]);
        var d = For(main, mirror);
        d.Fetch(sha, data.Length, t["out/blob"], CancellationToken.None);
        Assert.Equal(data.Length, main.Served);
        Assert.Equal(0, mirror.Served);
    }

    [Fact]
    public void ThreeFailuresSwitchToTheNextSourceForLaterFetchesToo()
    {
        using var t = new TempDir();
        var a = Util.Bytes(5000, 3); var b = Util.Bytes(6000, 4);
        string shaA = Util.Blob(t["www"], a), shaB = Util.Blob(t["www"], b);
        // Three failures move the download to s1. The second fetch also starts on s1, so main
        // serves nothing and the mirror serves 5000 + 6000 bytes.
        using var main = new MiniHttp(t["www"]) { FailFirstN = 3 };
        using var mirror = new MiniHttp(t["www"]);
        var d = For(main, mirror);
        var switches = new List<string>();
        d.OnSourceSwitch = (from, to, why) => switches.Add(from.Id + ">" + to.Id);
        d.Fetch(shaA, a.Length, t["out/a"], CancellationToken.None);
        d.Fetch(shaB, b.Length, t["out/b"], CancellationToken.None);
        Assert.Equal(new[] { "s0>s1" }, switches);
        Assert.Equal(0, main.Served);
        Assert.Equal(a.Length + b.Length, mirror.Served);
        Assert.Equal(b, File.ReadAllBytes(t["out/b"]));
    }

    [Fact]
    public void WrongContentIsRefusedAndDeletedAndTheLastErrorIsThrown()
    {
        using var t = new TempDir();
        var data = Util.Bytes(3000, 5);
        string sha = Hash.Sha256(data);
        // The file stored under one pattern's hash holds a different pattern of the same length.
        // Every source therefore returns bytes that fail the hash check.
        Util.Write(Path.Combine(t["www"], Manifest.BlobPath(sha)), Util.Bytes(3000, 6));
        using var main = new MiniHttp(t["www"]);
        using var mirror = new MiniHttp(t["www"]);
        // After all sources fail, the IOException wraps the last InvalidDataException, and no
        // output file is left behind.
        var e = Assert.Throws<IOException>(() => For(main, mirror).Fetch(sha, data.Length, t["out/blob"], CancellationToken.None));
        Assert.IsType<InvalidDataException>(e.InnerException);
        Assert.False(File.Exists(t["out/blob"]));
    }

    [Fact]
    public void CompleteFileIsKeptWithoutDownload()
    {
        using var t = new TempDir();
        var data = Util.Bytes(3000, 7);
        // The output path already holds bytes of the right size and hash, so nothing is requested.
        Util.Write(t["out/blob"], data);
        using var main = new MiniHttp(t["www"]);
        For(main).Fetch(Hash.Sha256(data), data.Length, t["out/blob"], CancellationToken.None);
        Assert.Equal(0, main.Served);
    }

    [Fact]
    public void SpeedLimitSlowsTheDownloadAndCancelStopsIt()
    {
        using var t = new TempDir();
        var data = Util.Bytes(300000, 8);
        string sha = Util.Blob(t["www"], data);
        using var main = new MiniHttp(t["www"]);
        var d = For(main);
        // At 600000 bytes per second, 300000 bytes need about 500 ms. The test asks only for at
        // least 400 ms.
        d.SpeedLimit = 600000;
        var sw = Stopwatch.StartNew();
        d.Fetch(sha, data.Length, t["out/a"], CancellationToken.None);
        Assert.True(sw.ElapsedMilliseconds >= 400, sw.ElapsedMilliseconds + " ms");

        d.SpeedLimit = 0;
        // Throttled to 50000 bytes per second, the blob would take about 6 s. The 300 ms token
        // therefore cancels mid-transfer, and Fetch must throw.
        main.BytesPerSecond = 50000;
        using var cts = new CancellationTokenSource(300);
        Assert.ThrowsAny<OperationCanceledException>(() => d.Fetch(sha, data.Length, t["out/b"], cts.Token));
    }
}
