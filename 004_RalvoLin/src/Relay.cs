using RalvoLin.Engine;

namespace RalvoLin;

/// <summary>
/// Carries a worker's progress to the page that polls it on the UI thread. Reports that name a
/// location (Kind) or finish an entry (Failed) are kept as rows; every report updates the latest
/// values.
/// </summary>
internal sealed class Relay : IProgress<ScanProgress>
{
    private readonly object _gate = new();
    private readonly List<ScanProgress> _rows = [];
    private volatile ScanProgress? _latest;
    private volatile string? _currentPath;
    private long _found;
    private long _count;

    public ScanProgress? Latest => _latest;

    /// <summary>The path the scan is at now; finished entries of a cleanup leave it as it was.</summary>
    public string? CurrentPath => _currentPath;

    /// <summary>The count the latest report carried.</summary>
    public long Found => Interlocked.Read(ref _found);

    /// <summary>The highest count any report carried, so it never goes back.</summary>
    public long Count => Interlocked.Read(ref _count);

    public void Report(ScanProgress value)
    {
        _latest = value;
        Interlocked.Exchange(ref _found, value.Found);
        long count;
        while ((count = Interlocked.Read(ref _count)) < value.Found
               && Interlocked.CompareExchange(ref _count, value.Found, count) != count) { }
        if (value.Failed is null) _currentPath = value.Path;
        if (value.Kind is not null || value.Failed is not null)
            lock (_gate) _rows.Add(value);
    }

    /// <summary>The rows from <paramref name="index"/> on, copied so the caller can walk them freely.</summary>
    public IEnumerable<ScanProgress> RowsFrom(int index)
    {
        lock (_gate) return index >= _rows.Count ? [] : _rows.GetRange(index, _rows.Count - index);
    }
}
