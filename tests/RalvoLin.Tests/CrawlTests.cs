/*
 * Checks that Crawl visits each queued item once, that work a callback queues through the crawl it
 * receives is picked up, and that Run returns when the queue is empty or the token is cancelled.
 */
using RalvoLin.Engine;
using Xunit;

namespace RalvoLin.Tests;

public sealed class CrawlTests
{
    [Fact]
    public void EveryFolderIsVisitedOnceAndRunEndsWhenNothingIsLeft()
    {
        // The bag accepts adds from several threads in case Crawl runs callbacks in parallel.
        var visited = new System.Collections.Concurrent.ConcurrentBag<string>();
        // A tree four deep with four children a folder: 1 + 4 + 16 + 64 + 256 folders.
        var crawl = new Crawl((item, self) =>
        {
            visited.Add(item.Path);
            var depth = (int)item.State!;
            if (depth < 4)
                for (var child = 0; child < 4; child++)
                    self.Add(new CrawlItem(item.Path + "/" + child, depth + 1));
        }, CancellationToken.None, null);
        crawl.Add(new CrawlItem("root", 0));
        crawl.Run();
        // 1 + 4 + 16 + 64 + 256 = 341; the distinct count proves no folder was visited twice.
        Assert.Equal(341, visited.Count);
        Assert.Equal(341, visited.Distinct().Count());
    }

    [Fact]
    public void RunReturnsOnCancelWithWorkStillQueued()
    {
        using var cancel = new CancellationTokenSource();
        var visits = 0;
        var crawl = new Crawl((item, self) =>
        {
            // Every folder leads to another, so only the cancel ends the crawl.
            if (Interlocked.Increment(ref visits) == 50) cancel.Cancel();
            self.Add(new CrawlItem(item.Path + "/next", null));
            self.Add(new CrawlItem(item.Path + "/more", null));
        }, cancel.Token, null);
        crawl.Add(new CrawlItem("root", null));
        // Runs on the pool with a 10-second limit, so a crawl that hangs fails the test instead of
        // blocking it.
        var run = Task.Run(crawl.Run);
        Assert.True(run.Wait(TimeSpan.FromSeconds(10)));
        // At least 50, because callbacks already running when the cancel comes may still finish.
        Assert.True(visits >= 50);
    }
}
