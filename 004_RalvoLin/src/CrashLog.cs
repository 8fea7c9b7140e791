/*
 * Appends an exception's text to a per-user crash log, prefixed with a sortable local timestamp
 * and followed by a blank line. Everything after the null check sits inside one catch-all, so a
 * failure to create the folder, delete the old file or write never reaches the crash handling that
 * called it.
 */
using System.Text;

namespace RalvoLin;

/// <summary>
/// 未处理异常落地工具。
/// </summary>
/// <remarks>
/// <para>
/// 把未处理异常连同时间戳追加写入本地崩溃日志，便于在用户机器上排查闪退。
/// </para>
/// <para>
/// 路径为 %LocalAppData%\RalvoLin\crash.log，超过 256 KB 时先删除再重新写入。
/// 落盘失败必须静默：这段代码跑在本就糟糕的崩溃现场，不能再抛出新的异常盖住原始现场。
/// </para>
/// </remarks>
internal static class CrashLog
{
    public static void Write(Exception? exception)
    {
        if (exception is null)
        {
            return;
        }

        try
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalvoLin");
            Directory.CreateDirectory(directory);

            string file = Path.Combine(directory, "crash.log");
            // 262,144 bytes is 256 KB. A larger file is deleted, so the append below starts a
            // fresh file instead of growing without bound.
            if (File.Exists(file) && new FileInfo(file).Length > 262_144)
            {
                File.Delete(file);
            }

            var text = new StringBuilder()
                .Append(DateTime.Now.ToString("s"))
                .Append(' ')
                .AppendLine(exception.ToString())
                .AppendLine();
            File.AppendAllText(file, text.ToString());
        }
        catch
        {
            // 落盘失败不影响闪退处理主链路
        }
    }
}
