using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RalvoLin.Engine;

/// <summary>What one scan or cleanup runs against: the clock, the paths kept out, the recycle bin
/// and the running processes.</summary>
public sealed class ScanContext
{
    public DateTimeOffset UtcNow { get; init; } = DateTimeOffset.UtcNow;
    public Whitelist Whitelist { get; init; } = new();
    public RecycleBin RecycleBin { get; init; } = new();

    /// <summary>Whether a process of this name runs, named as the catalog writes it: without ".exe".</summary>
    public bool ProcessIsRunning(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }
}

/// <summary>Paths kept out of every scan and cleanup, with everything beneath them.</summary>
public sealed class Whitelist
{
    public IReadOnlyList<string> Paths { get; init; } = [];

    public bool Blocks(string path) => Paths.Any(kept => Protection.IsUnder(path, kept));
}

/// <summary>The recycle bins of every drive, through the Windows shell.</summary>
public sealed class RecycleBin
{
    /// <summary>Bytes and items the recycle bins hold.</summary>
    public (long bytes, long count) Query()
    {
        var info = new QueryInfo { Size = Marshal.SizeOf<QueryInfo>() };
        int result = SHQueryRecycleBinW(null, ref info);
        if (result != 0) throw new IOException(Loc.L("无法读取回收站。"), result);
        return (info.Bytes, info.Items);
    }

    /// <summary>Empties every recycle bin without asking, showing progress or playing a sound.</summary>
    public void Empty()
    {
        const uint NoConfirmation = 0x1, NoProgressUi = 0x2, NoSound = 0x4;
        int result = SHEmptyRecycleBinW(0, null, NoConfirmation | NoProgressUi | NoSound);
        if (result != 0) throw new IOException(Loc.L("没能清空回收站。"), result);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryInfo
    {
        public int Size;
        public long Bytes;
        public long Items;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref QueryInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(nint window, string? rootPath, uint flags);
}
