using System.Security.Cryptography;

namespace RalvoLin.Engine;

/// <summary>Destroys files: their data is overwritten on disk, then they are deleted, never recycled.</summary>
public static class Shredder
{
    private const int ChunkBytes = 1 << 20;

    /// <summary>
    /// Overwrites and deletes each file, licence checked. Found in each report is the number of
    /// files done so far; FreedBytes counts the files that were destroyed.
    /// </summary>
    public static Task<CleanResult> DestroyAsync(IReadOnlyList<string> paths, IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            ExecutionGate.Require();
            var result = new CleanResult();
            for (int index = 0; index < paths.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = paths[index];
                bool failed = false;
                try
                {
                    if (Protection.IsProtected(path)) throw new UnauthorizedAccessException();
                    result.FreedBytes += Destroy(path);
                    result.Deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed = true;
                    result.Failed++;
                    result.Failures.Add(path);
                }
                progress?.Report(new ScanProgress(path, (index + 1) / (double)paths.Count, index + 1, null, null, failed));
            }
            return result;
        }, cancellationToken);

    /// <summary>Random bytes over every byte the file holds, written through to the disk, then the file goes.</summary>
    private static long Destroy(string path)
    {
        long length;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
        {
            length = stream.Length;
            var noise = new byte[(int)Math.Min(ChunkBytes, Math.Max(length, 1))];
            for (long written = 0; written < length; written += noise.Length)
            {
                RandomNumberGenerator.Fill(noise);
                stream.Write(noise, 0, (int)Math.Min(noise.Length, length - written));
            }
            stream.Flush(true);
        }
        File.Delete(path);
        return length;
    }
}
