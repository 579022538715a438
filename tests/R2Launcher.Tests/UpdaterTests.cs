/*
 * Publishes a folder with PatchServer's Publisher into a web root served by MiniHttp, then drives
 * Updater and a Downloader over that server as the launcher engine does. Each test calls Plan
 * first, which compares the client folder with the manifest and fills PendingFiles, Missing and
 * DownloadBytes. Run then fetches that plan and reports through OnProgress. The tests check that
 * only changed RFS parts and missing files are fetched, that Deep finds damage the quick check
 * misses, that a cancelled run resumes with progress that never goes back, and that a failed
 * download leaves the client file as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PatchServer;
using R2Launcher.Core;
using Xunit;

namespace R2Launcher.Tests;

/// <summary>
/// Publishing as PatchServer does, then Updater + Downloader as MainForm's engine joins them.
/// </summary>
public class UpdaterTests
{
    /// <summary>
    /// Fixed payloads of 70000, 50000 and 40000 bytes, so republishing changes only the entry a
    /// test replaces.
    /// </summary>
    static readonly byte[] A = Util.Bytes(70000, 11), B = Util.Bytes(50000, 12), C = Util.Bytes(40000, 13);

    static Updater For(string clientDir, Manifest m, params MiniHttp[] servers)
    {
        return new Updater(clientDir, m, DownloaderTests.For(servers));
    }

    [Fact]
    public void InstallThenUpdateFetchesOnlyChangedRfsPartsAndMissingFiles()
    {
        using var t = new TempDir();
        // Version 1 is a gui.rfs archive with three entries plus one 9000-byte plain file.
        Util.Rfs(t["files/gui/gui.rfs"], ("a.dds", A), ("b.dds", B), ("c.dds", C));
        Util.Write(t["files/R2Client.exe"], Util.Bytes(9000, 14));
        var m = Publisher.Publish(t["files"], t["www"], "1");
        using var http = new MiniHttp(t["www"]);

        // A client folder given with a trailing separator, as GetFullPath keeps it.
        var up = For(t["client"] + Path.DirectorySeparatorChar, m, http);
        up.Plan(CancellationToken.None);
        // The client folder is empty, so both files are pending.
        Assert.Equal(2, up.PendingFiles);
        up.Run(CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(t["files/gui/gui.rfs"]), File.ReadAllBytes(t["client/gui/gui.rfs"]));
        Assert.Equal(File.ReadAllBytes(t["files/R2Client.exe"]), File.ReadAllBytes(t["client/R2Client.exe"]));

        // New content for b.dds, and the client exe deleted locally.
        var b2 = Util.Bytes(50000, 15);
        Util.Rfs(t["files/gui/gui.rfs"], ("a.dds", A), ("b.dds", b2), ("c.dds", C));
        // The new manifest goes through ToJson and Parse, so the update runs on what a client
        // would read.
        m = Manifest.Parse(Publisher.Publish(t["files"], t["www"], "2").ToJson());
        File.Delete(t["client/R2Client.exe"]);
        long served = http.Served;

        // This is the same folder without the trailing separator, so relative paths must come out
        // the same either way.
        up = For(t["client"], m, http);
        up.Plan(CancellationToken.None);
        Assert.Equal(new[] { "R2Client.exe" }, up.Missing);
        var rfs = m.Files.Single(f => f.IsRfs);
        var changed = rfs.Entries.Single(e => e.Key == Part(t["files/gui/gui.rfs"], "b.dds"));
        // Expected bytes are the size of the part holding b.dds (the Entries value), plus the
        // archive tail, plus the 9000-byte exe. The parts for a.dds and c.dds are reused from the
        // local archive.
        Assert.Equal(changed.Value + rfs.TailSize + 9000, up.DownloadBytes);
        up.Run(CancellationToken.None);
        // The server sent exactly the planned byte count during this update.
        Assert.Equal(up.DownloadBytes, http.Served - served);
        Assert.Equal(File.ReadAllBytes(t["files/gui/gui.rfs"]), File.ReadAllBytes(t["client/gui/gui.rfs"]));
        Assert.True(File.Exists(t["client/R2Client.exe"]));
        // The blob staging folder under .r2update is gone after a successful run.
        Assert.False(Directory.Exists(t["client/.r2update/blobs"]));
    }

    // The SHA-256 of the range that holds the named entry.
    static string Part(string rfs, string name)
    {
        // hash: true makes Rfs.Read hash each entry's range, which gives the key used in the
        // manifest's Entries.
        var layout = Rfs.Read(rfs, hash: true);
        return layout.Entries.Single(e => e.Name == name).Sha256;
    }

    [Fact]
    public void DeepCheckFindsADamagedFileTheQuickCheckTrusts()
    {
        using var t = new TempDir();
        Util.Write(t["files/data.bin"], Util.Bytes(300000, 16));
        var m = Publisher.Publish(t["files"], t["www"], "1");
        using var http = new MiniHttp(t["www"]);
        var up = For(t["client"], m, http);
        up.Plan(CancellationToken.None);
        up.Run(CancellationToken.None);

        // Damage the middle, which neither the size nor the head/tail fingerprint sees.
        string f = t["client/data.bin"];
        var when = File.GetLastWriteTimeUtc(f);
        // Two bytes at offset 150000 of the 300000 are changed, and the file size stays the same.
        using (var s = File.OpenWrite(f)) { s.Position = 150000; s.WriteByte(0); s.WriteByte(1); }
        // Restoring the old write time leaves size and time as they were, so only the content
        // differs.
        File.SetLastWriteTimeUtc(f, when);

        up.Plan(CancellationToken.None);
        // The quick Plan still finds nothing to do. With Deep set, the next Plan hashes the file
        // and flags it.
        Assert.Equal(0, up.PendingFiles);
        up.Deep = true;
        up.Plan(CancellationToken.None);
        Assert.Equal(1, up.PendingFiles);
        up.Run(CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(t["files/data.bin"]), File.ReadAllBytes(f));
    }

    [Fact]
    public void CancelledDownloadResumesWithProgressThatNeverGoesBack()
    {
        using var t = new TempDir();
        Util.Write(t["files/data.bin"], Util.Bytes(400000, 19));
        var m = Publisher.Publish(t["files"], t["www"], "1");
        // 400000 bytes at 400000 bytes per second take about a second, which leaves time to cancel
        // after 100000.
        using var http = new MiniHttp(t["www"]) { BytesPerSecond = 400000 };
        var seen = new List<long>();
        using var cts = new CancellationTokenSource();
        var up = For(t["client"], m, http);
        // The handler cancels the token once reported progress passes 100000 bytes, so Run throws
        // partway.
        up.OnProgress = p => { if (p.Phase == Phase.Downloading) { seen.Add(p.Done); if (p.Done > 100000) cts.Cancel(); } };
        up.Plan(cts.Token);
        Assert.Throws<OperationCanceledException>(() => up.Run(cts.Token));
        // paused is the last progress value before the cancel, and served is the server's count at
        // that point.
        long paused = seen.Last(), served = http.Served;
        seen.Clear();

        // Run again as the engine does after a resume: a new Updater on the same folder.
        up = For(t["client"], m, http);
        up.OnProgress = p => { if (p.Phase == Phase.Downloading) seen.Add(p.Done); };
        up.Plan(CancellationToken.None);
        up.Run(CancellationToken.None);
        // The first report may come before a worker has found the partial blob.
        Assert.All(seen.Skip(1), d => Assert.InRange(d, paused, up.DownloadBytes));
        // After the first report, values stay between paused and the total, never decrease, and
        // end at DownloadBytes.
        Assert.Equal(seen.Skip(1).OrderBy(d => d), seen.Skip(1));
        Assert.Equal(up.DownloadBytes, seen.Last());
        // Less than the full 400000 bytes is served again, which shows the partial blob was
        // resumed.
        Assert.True(http.Served - served < 400000);
        Assert.Equal(File.ReadAllBytes(t["files/data.bin"]), File.ReadAllBytes(t["client/data.bin"]));
    }

    [Fact]
    public void FailedDownloadNamesTheFileAndLeavesTheClientUntouched()
    {
        using var t = new TempDir();
        Util.Write(t["files/etc/etc.dat"], Util.Bytes(20000, 17));
        var m = Publisher.Publish(t["files"], t["www"], "1");
        Util.Write(t["client/etc/etc.dat"], Util.Bytes(100, 18));
        var main = new MiniHttp(t["www"]); var mirror = new MiniHttp(t["www"]);
        // Both servers are disposed before use, so every request fails.
        main.Dispose(); mirror.Dispose();   // both sources down
        var up = For(t["client"], m, main, mirror);
        up.Plan(CancellationToken.None);
        var e = Assert.Throws<DownloadFailedException>(() => up.Run(CancellationToken.None));
        Assert.Equal("etc/etc.dat", e.FilePath);
        // The 100-byte local file keeps its length: it is neither replaced nor truncated.
        Assert.Equal(100, new FileInfo(t["client/etc/etc.dat"]).Length);
    }

    [Fact]
    public void ManifestWithAnUnsafePathIsRefused()
    {
        var m = new Manifest { Version = "1" };
        m.Files.Add(new ManifestFile { Path = "../evil.dll", Size = 1, Sha256 = "ab" });
        // A path that climbs out of the client folder makes Parse throw FormatException.
        Assert.Throws<FormatException>(() => Manifest.Parse(m.ToJson()));
    }
}
