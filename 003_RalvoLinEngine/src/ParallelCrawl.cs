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
