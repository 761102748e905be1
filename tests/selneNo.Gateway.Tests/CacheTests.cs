/*
 * End-to-end tests start a gateway with caching on and fetch files through its client from a local
 * test server. They check the bodies returned, how many requests reach the server, the files in
 * the work folder's cache directory and the rows in cache.db. Rows are read through
 * CacheObjectRepository on the same work folder and polled, since the gateway writes them in the
 * background.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Options;
using selneNo.Domain.Cache;
using selneNo.Domain.Settings;
using selneNo.Infra.Data;
using Xunit;

namespace selneNo.Gateway.Tests;

/// <summary>
/// The gateway signed in with EnableCache: downloads of live updates and drivers are kept under
/// WorkFolder/cache and served from there.
/// </summary>
public class CacheTests
{
    /// <summary>
    /// Each path gets its own body, the path repeated 50 times, so a body served for the wrong URL
    /// fails the comparison. For example, /liveupdates/packages/a.bin is 27 characters, which gives
    /// 1350 bytes.
    /// </summary>
    private static byte[] Body(string path) => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(path, 50)));

    /// <summary>
    /// Every request gets status 200 and the body for its target path. The optional delay keeps a
    /// download in flight long enough for a second request to arrive.
    /// </summary>
    private static TestServer ContentServer(int delayMilliseconds = 0) => new(async request =>
    {
        await Task.Delay(delayMilliseconds);
        return (200, "", Body(request.Target));
    });

    private static Task<GatewayProcess> StartCachingAsync(string folder) =>
        GatewayProcess.StartAsync(folder, new() { ["ServerSettings__EnableCache"] = "true" });

    /// <summary>
    /// The cache directory lies inside the work folder, next to cache.db rather than in it.
    /// </summary>
    private static string CacheFolder(GatewayProcess gateway) => Path.Combine(gateway.WorkFolder, "cache");

    /// <summary>
    /// The cache's rows once until holds for them, the database being written in the background;
    /// after ten seconds, the rows as they are.
    /// </summary>
    private static async Task<List<CacheObject>> RowsAsync(GatewayProcess gateway, Func<List<CacheObject>, bool> until)
    {
        // The attempt == 100 check ends the loop after 101 reads and about ten seconds of 100 ms
        // waits. Whatever rows exist are then returned, so the caller's assertion reports the
        // failure.
        for (var attempt = 0; ; attempt++)
        {
            // A fresh context on each attempt carries no tracked rows over from an earlier read.
            using var repository = new CacheObjectRepository(Options.Create(new OrbixSettings { WorkFolder = gateway.WorkFolder }));
            var rows = repository.CacheObjects.ToList();
            if (until(rows) || attempt == 100)
            {
                return rows;
            }
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Cache_TheSecondGetIsServedFromDisk_APathWithoutMarkerIsNeverStored()
    {
        using var server = ContentServer();
        using var gateway = await StartCachingAsync(Directory.CreateTempSubdirectory().FullName);
        using var client = gateway.CreateClient();
        var url = $"http://127.0.0.1:{server.Port}/liveupdates/packages/a.bin";

        Assert.Equal(Body("/liveupdates/packages/a.bin"), await client.GetByteArrayAsync(url));
        var file = Path.GetFileName(Assert.Single(Directory.GetFiles(CacheFolder(gateway))));
        // The stored name is liveupdate_ followed by exactly 32 lowercase hex characters.
        Assert.Matches("^liveupdate_[0-9a-f]{32}$", file);
        Assert.Equal(file, Assert.Single(await RowsAsync(gateway, rows => rows.Count > 0)).FileName);

        Assert.Equal(Body("/liveupdates/packages/a.bin"), await client.GetByteArrayAsync(url));
        // One server request after two GETs shows the second body came from the cached file.
        Assert.Single(server.Requests);

        var other = $"http://127.0.0.1:{server.Port}/downloads/b.bin";
        await client.GetByteArrayAsync(other);
        await client.GetByteArrayAsync(other);
        // Three is one request for a.bin plus both requests for b.bin, so b.bin was never served
        // from the cache.
        Assert.Equal(3, server.Requests.Count);
        Assert.Single(Directory.GetFiles(CacheFolder(gateway)));
    }

    [Fact]
    public async Task Waiters_TwoRequestsForOneNewFile_TheServerSeesOne()
    {
        // The one-second delay keeps the first download in progress while the second request
        // arrives, so the second has to wait for it rather than fetch on its own.
        using var server = ContentServer(delayMilliseconds: 1000);
        using var gateway = await StartCachingAsync(Directory.CreateTempSubdirectory().FullName);
        using var client = gateway.CreateClient();
        var url = $"http://127.0.0.1:{server.Port}/driver-download/c.bin";

        var bodies = await Task.WhenAll(client.GetByteArrayAsync(url), client.GetByteArrayAsync(url));

        Assert.All(bodies, body => Assert.Equal(Body("/driver-download/c.bin"), body));
        Assert.Single(server.Requests);
        // The download counts one hit and the waiter's answer from the file one more.
        await RowsAsync(gateway, rows => rows.Count == 1 && rows[0].HitCount >= 2);
        // The pause lets any late hit count land, so an extra increment would show up in the final
        // read.
        await Task.Delay(1000);
        // An always-true condition returns the first read as it stands.
        Assert.Equal(2, Assert.Single(await RowsAsync(gateway, _ => true)).HitCount);
    }

    [Theory]
    [InlineData(404, 5)]
    [InlineData(200, 0)]
    public async Task NotStored_ARefusedOrEmptyDownloadHoldsNoLaterRequestUp(int status, int length)
    {
        // Each body is length zero bytes. The 404 case with 5 bytes covers a refused download, and
        // the 200 case with 0 bytes covers an empty one.
        using var server = new TestServer(_ => Task.FromResult((status, "", new byte[length])));
        using var gateway = await StartCachingAsync(Directory.CreateTempSubdirectory().FullName);
        using var client = gateway.CreateClient();
        // The timeout bounds the second GET, which would stall if the first had left an entry that
        // later requests wait on.
        client.Timeout = TimeSpan.FromSeconds(30);
        var url = $"http://127.0.0.1:{server.Port}/liveupdates/packages/e.bin";

        Assert.Equal(status, (int)(await client.GetAsync(url)).StatusCode);
        Assert.Equal(status, (int)(await client.GetAsync(url)).StatusCode);
        // Both requests reach the server, so neither answer was kept.
        Assert.Equal(2, server.Requests.Count);
    }

    [Theory]
    [InlineData(0L, 99L)]
    [InlineData(100L, null)]
    public async Task Ranges_ACachedFileGivesExactlyTheBytesAskedFor(long from, long? to)
    {
        using var server = ContentServer();
        using var gateway = await StartCachingAsync(Directory.CreateTempSubdirectory().FullName);
        using var client = gateway.CreateClient();
        var url = $"http://127.0.0.1:{server.Port}/liveupdates/packages/d.bin";
        var body = await client.GetByteArrayAsync(url);

        var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(from, to) } };
        var response = await client.SendAsync(request);

        // For d.bin the body is 1350 bytes. The (0, 99) case expects body[0..100], and the open
        // case expects body[100..1350], which is 1250 bytes.
        Assert.Equal(body[(int)from..(int)((to ?? body.Length - 1) + 1)], await response.Content.ReadAsByteArrayAsync());
        // One server request covers both the full GET and the ranged one, so the range was cut
        // from the cached file.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task Restart_ServesCachedFilesWithTheServerDown_DropsRowsWithoutFilesAndFilesWithoutRows()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The server is not under a using block because it is disposed between the two runs,
        // leaving the second run no server to reach.
        var server = ContentServer();
        var kept = $"http://127.0.0.1:{server.Port}/liveupdates/packages/kept.bin";
        var lost = $"http://127.0.0.1:{server.Port}/liveupdates/packages/lost.bin";
        List<CacheObject> rows;
        using (var gateway = await StartCachingAsync(folder))
        using (var client = gateway.CreateClient())
        {
            await client.GetByteArrayAsync(kept);
            await client.GetByteArrayAsync(lost);
            rows = await RowsAsync(gateway, rows => rows.Count == 2);
        }
        server.Dispose();
        var lostRow = rows.Single(row => row.UrlPath.EndsWith("lost.bin"));
        // StartAsync was given folder, and the work folder is its work subfolder.
        var cacheFolder = Path.Combine(folder, "work", "cache");
        File.Delete(Path.Combine(cacheFolder, lostRow.FileName));
        // An orphan file is named with the same prefix but has no row.
        File.WriteAllText(Path.Combine(cacheFolder, "liveupdate_norow"), "no row");

        using (var gateway = await StartCachingAsync(folder))
        using (var client = gateway.CreateClient())
        {
            Assert.Equal(Body("/liveupdates/packages/kept.bin"), await client.GetByteArrayAsync(kept));
            // Only kept.bin's row is left, because the row for lost.bin went with its missing
            // file.
            Assert.Equal("kept.bin", Path.GetFileName(Assert.Single(await RowsAsync(gateway, rows => rows.Count == 1)).UrlPath));
            Assert.False(File.Exists(Path.Combine(cacheFolder, "liveupdate_norow")));
        }
    }

    [Fact]
    public async Task Compaction_OverTheLimit_EvictsTheLeastRecentlyAccessedEntriesWithTheirRows()
    {
        // The folder is deleted in finally, so even a failed run removes the grown file.
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var server = ContentServer();
            using var gateway = await StartCachingAsync(folder);
            using var client = gateway.CreateClient();
            var recent = $"http://127.0.0.1:{server.Port}/liveupdates/packages/recent.bin";
            var old = $"http://127.0.0.1:{server.Port}/liveupdates/packages/old.bin";
            await client.GetByteArrayAsync(recent);
            await client.GetByteArrayAsync(old);
            await client.GetByteArrayAsync(recent);
            // Waiting for HitCount 2 makes sure the second access to recent is recorded, which
            // leaves old as the least recently accessed entry.
            var rows = await RowsAsync(gateway, rows => rows.Count == 2 && rows.Any(row => row.HitCount == 2));
            var recentRow = rows.Single(row => row.UrlPath.EndsWith("recent.bin"));
            var oldRow = rows.Single(row => row.UrlPath.EndsWith("old.bin"));

            // Grown with SetLength, the file counts at its full length and takes no disk.
            using (var oldFile = new FileStream(Path.Combine(CacheFolder(gateway), oldRow.FileName), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                // The file is grown to 3 GiB, which is 3,221,225,472 bytes.
                oldFile.SetLength(3L * 1024 * 1024 * 1024);
            }
            // The new download is what lets the over-limit cache be compacted.
            await client.GetByteArrayAsync($"http://127.0.0.1:{server.Port}/liveupdates/packages/new.bin");

            rows = await RowsAsync(gateway, rows => rows.All(row => row.FileName != oldRow.FileName) && rows.Count == 2);
            Assert.DoesNotContain(rows, row => row.FileName == oldRow.FileName);
            Assert.Contains(rows, row => row.FileName == recentRow.FileName);
            // The new download, the most recent, stays with its file; the evicted file is closed.
            Assert.Contains(rows, row => row.UrlPath.EndsWith("new.bin") && File.Exists(Path.Combine(CacheFolder(gateway), row.FileName)));
            // On Linux, /proc/<pid>/fd lists the process's open descriptors, and a link to old's
            // file would mean the gateway still holds it open.
            Assert.DoesNotContain(Directory.GetFiles($"/proc/{gateway.Process.Id}/fd"), fd => new FileInfo(fd).LinkTarget?.Contains(oldRow.FileName) == true);
            Assert.False(File.Exists(Path.Combine(CacheFolder(gateway), oldRow.FileName)));
            Assert.True(File.Exists(Path.Combine(CacheFolder(gateway), recentRow.FileName)));
            // A total under 2 GiB shows the 3 GiB file no longer counts.
            Assert.True(Directory.GetFiles(CacheFolder(gateway)).Sum(file => new FileInfo(file).Length) < 2L * 1024 * 1024 * 1024);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
