/*
 * Runs one job chosen by the command-line arguments and reports the result only through the exit
 * code. The "mft" job connects to a named pipe, streams each record from NtfsMftReader through a
 * buffered binary writer, then sends a done or error marker. The scan and clean jobs hand off to
 * AdminClean with a loaded CleanCatalog, and maintenance runs two fixed commands through Run.
 * Unmatched arguments return 2, and the listed I/O, access and JSON exceptions return 1.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

using RalvoLin.Engine;

namespace RalvoLin.Helper;

/// <summary>短命的提权辅助进程。
///
/// 按命令行参数工作：读出指定盘的文件表并经命名管道写回主程序；
/// 或执行管理员扫描、清理和系统维护。结果用退出码表示。
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Only the first character of the second argument is used as the drive, so "C:" and
            // "C" both give 'C'.
            if (args.Length == 3 && args[0] == "mft")
                return ReadMft(args[1][0], args[2]);
            if (args.Length == 2 && args[0] == "admin-scan")
                return AdminClean.RunScan(args[1], CleanCatalog.Load());
            if (args.Length == 3 && args[0] == "admin-clean")
                return AdminClean.RunClean(args[1], args[2], CleanCatalog.Load());
            if (args.Length == 1 && args[0] == "maintenance")
                return Maintenance();
            return 2; // usage
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            // 连不上这个盘、管道那头已经不在了：只返回失败码。
            return 1;
        }
    }

    /// <summary>运行一条命令；超时就连同它的子进程一起杀掉。</summary>
    private static int Run(string file, string arguments, int timeout)
    {
        // 参数串只来自写死的调用方，不拼接任何外部输入。
        var psi = new ProcessStartInfo(file, arguments) { CreateNoWindow = true, UseShellExecute = false };
        using var process = Process.Start(psi);
        if (process is null) return 1;
        if (!process.WaitForExit(timeout))
        {
            // Kill(true) ends the whole process tree; InvalidOperationException means the process
            // exited between the wait and the kill.
            try { process.Kill(true); }
            catch (InvalidOperationException) { }
            return 1;
        }
        // Every nonzero exit code collapses to 1.
        return process.ExitCode == 0 ? 0 : 1;
    }

    private static int ReadMft(char drive, string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
        pipe.Connect(90_000);
        // The 1 MiB buffer batches the many small record writes before they reach the pipe.
        using var buffered = new BufferedStream(pipe, 1 << 20);
        // The writer leaves the buffered stream open; disposal then runs writer, buffered (which
        // flushes into the pipe), then pipe.
        using var writer = new BinaryWriter(buffered, Encoding.UTF8, leaveOpen: true);
        try
        {
            NtfsMftReader.Read(drive, file => MftClient.Write(writer, file), CancellationToken.None);
            MftClient.WriteDone(writer);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            try
            {
                MftClient.WriteError(writer, "没能读完这张盘。");
            }
            catch (IOException)
            {
                // 管道那端已经不在了。
            }
            return 1;
        }
    }

    /// <summary>刷新 DNS 缓存并启动组件存储清理任务；每一项失败各占退出码的一位。</summary>
    private static int Maintenance()
    {
        var code = 0;
        // 硬编码的两条：绝不把调用者给的任何字符串拼进去。
        if (Run("ipconfig", "/flushdns", 30_000) != 0) code |= 1 << 4;
        if (Run("schtasks", "/Run /TN \"\\Microsoft\\Windows\\Servicing\\StartComponentCleanup\"",
            30_000) != 0) code |= 1 << 5;
        return code;
    }
}
