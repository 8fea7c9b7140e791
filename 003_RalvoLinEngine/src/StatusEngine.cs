using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RalvoLin.Engine;

public sealed record DriveStatus(string Name, long Used, long Total);

public sealed record ProcessStatus(string Name, long WorkingSet);

/// <summary>One reading of the machine for the status page.</summary>
public sealed class StatusSnapshot
{
    public double CpuPercent { get; init; }
    public double MemoryPercent { get; init; }
    public ulong MemoryUsed { get; init; }
    public ulong MemoryTotal { get; init; }

    /// <summary>Null on a machine without a battery.</summary>
    public int? BatteryPercent { get; init; }
    public bool OnAc { get; init; }
    public TimeSpan Uptime { get; init; }
    public IReadOnlyList<DriveStatus> Drives { get; init; } = [];

    /// <summary>The programs using the most memory, largest first.</summary>
    public IReadOnlyList<ProcessStatus> Processes { get; init; } = [];
}

/// <summary>
/// Reads processor, memory, battery, drives and processes from Windows. The processor figure is
/// the share of busy time since the previous reading, so each call is cheap.
/// </summary>
public static class StatusEngine
{
    private const int TopProcesses = 8;
    private static readonly object Gate = new();
    private static (ulong Idle, ulong Busy) _previous;

    public static StatusSnapshot Read()
    {
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref memory)) throw new InvalidOperationException(Loc.L("无法读取内存状态。"));
        GetSystemPowerStatus(out var power);
        ulong used = memory.TotalPhys - memory.AvailPhys;

        var processes = Process.GetProcesses();
        List<ProcessStatus> top;
        try
        {
            top = processes.Select(process => new ProcessStatus(process.ProcessName, process.WorkingSet64))
                .OrderByDescending(process => process.WorkingSet).Take(TopProcesses).ToList();
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }

        return new StatusSnapshot
        {
            CpuPercent = CpuPercent(),
            MemoryPercent = memory.TotalPhys == 0 ? 0 : used * 100.0 / memory.TotalPhys,
            MemoryUsed = used,
            MemoryTotal = memory.TotalPhys,
            // 128 means no system battery, 255 an unknown charge.
            BatteryPercent = (power.BatteryFlag & 128) != 0 || power.BatteryLifePercent == 255 ? null : power.BatteryLifePercent,
            OnAc = power.AcLineStatus == 1,
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            Drives = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => new DriveStatus(drive.Name, drive.TotalSize - drive.TotalFreeSpace, drive.TotalSize)).ToList(),
            Processes = top,
        };
    }

    /// <summary>Busy share of all processor time since the previous call; the first call covers the time since start.</summary>
    private static double CpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        lock (Gate)
        {
            // Kernel time includes idle time.
            ulong busy = kernel + user - idle;
            ulong idleDelta = idle - _previous.Idle, busyDelta = busy - _previous.Busy;
            _previous = (idle, busy);
            ulong total = idleDelta + busyDelta;
            return total == 0 ? 0 : busyDelta * 100.0 / total;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
}
