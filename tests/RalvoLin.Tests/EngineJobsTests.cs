/*
 * Checks two engine jobs. Large files are sorted into kinds by extension, ignoring case, and every
 * kind has a non-empty title. The shredder throws while the static execution gate is closed. Once
 * the gate is open, it overwrites a file's data, deletes it, counts missing paths as failures and
 * reports progress for each path. The shredder test creates a hard link through the libc link
 * call, so it needs that library.
 */
using System.Runtime.InteropServices;
using RalvoLin.Engine;
using Xunit;

namespace RalvoLin.Tests;

public sealed class EngineJobsTests
{
    [Theory]
    [InlineData(@"D:\Backups\disk.VHDX", LargeFileKind.Archive)]
    [InlineData(@"C:\Users\a\Pictures\shot.heic", LargeFileKind.Image)]
    [InlineData(@"C:\Users\a\Videos\trip.mkv", LargeFileKind.Movie)]
    [InlineData(@"C:\Users\a\Music\song.flac", LargeFileKind.Music)]
    [InlineData(@"C:\Users\a\report.PDF", LargeFileKind.Document)]
    [InlineData(@"C:\Users\a\data.bin", LargeFileKind.Other)]
    [InlineData(@"C:\Users\a\no-extension", LargeFileKind.Other)]
    public void LargeFileKindsFollowTheExtension(string path, LargeFileKind kind)
    {
        Assert.Equal(kind, LargeFileCatalog.KindOf(path));
        Assert.False(string.IsNullOrEmpty(LargeFileCatalog.Title(kind)));
    }

    [Fact]
    public async Task ShredderOverwritesThenDeletesBehindTheLicenceGate()
    {
        string folder = Directory.CreateTempSubdirectory("ralvolin-shred-").FullName;
        string secret = Path.Combine(folder, "secret.txt");
        string copy = Path.Combine(folder, "same-data.txt");
        // The 3,000,000 identical bytes make any leftover original data easy to count through the
        // second link.
        byte[] content = Enumerable.Repeat((byte)'A', 3_000_000).ToArray();
        File.WriteAllBytes(secret, content);
        // A second name for the same data shows what the shredder left on disk.
        Assert.Equal(0, link(secret, copy));
        string missing = Path.Combine(folder, "missing.txt");
        var steps = new List<ScanProgress>();
        try
        {
            ExecutionGate.IsAllowed = () => false;
            // With the gate closed the call must throw before touching anything, so the file still
            // holds its original bytes.
            await Assert.ThrowsAsync<LicenseRequiredException>(() => Shredder.DestroyAsync([secret], null, default));
            Assert.Equal(content, File.ReadAllBytes(secret));

            ExecutionGate.IsAllowed = () => true;
            var result = await Shredder.DestroyAsync([secret, missing], new Collect(steps), default);

            Assert.False(File.Exists(secret));
            var left = File.ReadAllBytes(copy);
            Assert.Equal(content.Length, left.Length);
            // The copy keeps its full length, but fewer than 30,000 'A' bytes may remain. The data
            // was rewritten, and the check does not depend on what the overwrite writes.
            Assert.True(left.Count(value => value == 'A') < content.Length / 100);
            // Freed bytes count only the deleted file's 3,000,000 bytes. The missing path adds one
            // failure and no bytes.
            Assert.Equal((1, 1, 3_000_000L), (result.Deleted, result.Failed, result.FreedBytes));
            Assert.Equal([missing], result.Failures);
            // Found counts each processed path in order, 1 then 2, and Failed is true only for the
            // missing path.
            Assert.Equal([(1L, false), (2L, true)], steps.Select(step => (step.Found, step.Failed!.Value)));
        }
        finally
        {
            // The finally block closes the gate again even if an assertion fails, so later tests
            // start from a closed gate.
            ExecutionGate.IsAllowed = () => false;
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Returns 0 on success. SetLastError keeps errno readable through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string created);
}
