namespace RalvoLin.Engine;

/// <summary>
/// Worker counts shared by the work that runs in parallel.
/// </summary>
internal static class ScanParallel
{
    // One worker per core, at least one.
    public static int CpuWorkers => Math.Max(1, Environment.ProcessorCount);

    // One worker per core, between one and eight.
    public static int IoWorkers => Math.Clamp(Environment.ProcessorCount, 1, 8);

}

/// <summary>A folder still to be crawled, paired with any state the crawl carries.</summary>
internal readonly record struct CrawlItem(string Path, object? State);

/// <summary>
/// Walks a tree of folders on <see cref="ScanParallel.IoWorkers"/> workers. The visitor handles one
/// folder and adds the folders it finds; each item goes to exactly one worker. Run returns once
/// every added item is visited, or on cancellation.
/// </summary>
internal sealed class Crawl(Action<CrawlItem, Crawl> visit, CancellationToken cancellationToken, IProgress<ScanProgress>? progress)
{
    // Progress goes out at most this often, however many folders the workers finish.
    private const long ReportMilliseconds = 100;

    private readonly System.Collections.Concurrent.ConcurrentQueue<CrawlItem> _queue = new();
    private readonly SemaphoreSlim _ready = new(0);
    // Items added and not yet visited; it reaches zero only when nothing is queued or running.
    private int _pending;
    private long _lastReport = long.MinValue;

    public void Add(CrawlItem item)
    {
        Interlocked.Increment(ref _pending);
        _queue.Enqueue(item);
        _ready.Release();
    }

    public void Report(string path, long found)
    {
        if (progress is null) return;
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastReport);
        if (last != long.MinValue && now - last < ReportMilliseconds) return;
        // Only the worker that moves the time on reports, so two never report the same slot.
        if (Interlocked.CompareExchange(ref _lastReport, now, last) == last)
            progress.Report(new ScanProgress(path, null, found));
    }

    public void Run()
    {
        if (Volatile.Read(ref _pending) == 0) return;
        int workers = ScanParallel.IoWorkers;
        var tasks = new Task[workers];
        for (int i = 0; i < workers; i++)
            tasks[i] = Task.Factory.StartNew(() => Work(workers), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        Task.WhenAll(tasks).GetAwaiter().GetResult();
    }

    private void Work(int workers)
    {
        while (true)
        {
            try { _ready.Wait(cancellationToken); }
            catch (OperationCanceledException) { return; }
            // Woken with nothing queued: the last item is done and the crawl is over.
            if (!_queue.TryDequeue(out var item)) return;
            try
            {
                visit(item, this);
            }
            finally
            {
                // The last item to finish wakes every worker so each can see the queue is empty.
                if (Interlocked.Decrement(ref _pending) == 0) _ready.Release(workers);
            }
        }
    }
}

/// <summary>Measures folders with a parallel crawl.</summary>
internal static class ParallelWalker
{
    /// <summary>
    /// Bytes of the files under <paramref name="path"/> last written at or before
    /// <paramref name="cutoff"/> (every file when null). Links and files held online are left out,
    /// and a missing folder measures 0.
    /// </summary>
    public static long Measure(string path, DateTimeOffset? cutoff = null,
        CancellationToken cancellationToken = default, IProgress<ScanProgress>? progress = null)
    {
        if (!Directory.Exists(path)) return 0;
        long total = 0, files = 0;
        var crawl = new Crawl((item, self) =>
        {
            self.Report(item.Path, Interlocked.Read(ref files));
            long bytes = 0, count = 0;
            NativeFind.ForEach(item.Path, (ref System.IO.Enumeration.FileSystemEntry entry) =>
            {
                if ((entry.Attributes & NativeFind.CloudMask) != 0) return;
                if (entry.IsDirectory)
                {
                    self.Add(new CrawlItem(Path.Join(item.Path, entry.FileName), null));
                    return;
                }
                if (cutoff is not null && entry.LastWriteTimeUtc > cutoff) return;
                bytes += entry.Length;
                count++;
            });
            Interlocked.Add(ref total, bytes);
            Interlocked.Add(ref files, count);
        }, cancellationToken, progress);
        crawl.Add(new CrawlItem(path, null));
        crawl.Run();
        cancellationToken.ThrowIfCancellationRequested();
        return Interlocked.Read(ref total);
    }
}
