using System.Diagnostics.CodeAnalysis;

namespace RalvoLin.Engine;

/// <summary>
/// The half of the scan and the cleanup that needs administrator rights. The unprivileged process
/// asks the same scanner and cleaner to work, and an elevated process it launches once - over a
/// file it asks for once - does the part it cannot. The list of directories, the lifetime rules and
/// the removal itself all run here, in the one process.
/// </summary>
[SuppressMessage("Maintainability", "CA1515", Justification = "引擎里的 public 类型会进入 JSON 配置的清单 - 面板只能从外部装配这一份清单,而它本身仍然不碰任何系统路径。")]
public static class AdminClean
{
    public const string Badge = "需要管理员权限";
    public const string GrantedBadge = "已授权";

    // The prefix is what lets the elevated half tell the files it wrote from anything else: only a
    // file carrying it, under the temp directory, is ever read or deleted.
    private const string FilePrefix = "ralvolin-admin-";

    /// <summary>The per-machine half of the scan, run as administrator.</summary>
    public static Task<List<AdminItem>?> ScanAsync(CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            string file = NewTempFile();
            try
            {
                // A nonzero exit or a missing file both mean no per-machine result, so the caller
                // sees null rather than an empty list that would read as "nothing found".
                if (Elevated.Run($"admin-scan \"{file}\"") != 0 || !File.Exists(file)) return null;
                // Checked only after the elevated run returns, so a cancel during the prompt still
                // waits for the helper to exit before the temp file is removed.
                cancellationToken.ThrowIfCancellationRequested();
                return System.Text.Json.JsonSerializer.Deserialize<List<AdminItem>>(File.ReadAllText(file));
            }
            finally
            {
                // Runs on every path, including a declined prompt or a throw from the
                // deserializer, so no request or result file is left in the temp directory.
                TryDelete(file);
            }
        }, cancellationToken);

    /// <summary>
    /// Deletes the entries that asked for administrator rights through a single elevated helper
    /// that applies the same lifetime rules and the same protected list, so nothing reaches the
    /// machine by a second implementation.
    /// </summary>
    public static CleanResult Clean(IReadOnlyList<ScanEntry> entries, IProgress<ScanProgress>? progress,
        bool requireLicense = true)
    {
        // The license check happens here, before any prompt, because the elevated side no longer
        // checks it.
        if (requireLicense) ExecutionGate.Require();

        var result = new CleanResult();
        // Returns before creating temp files or launching the helper, so an empty selection never
        // triggers a prompt.
        if (entries.Count == 0) return result;

        string input = NewTempFile();
        string output = NewTempFile();
        try
        {
            var items = entries.Select(entry => new AdminItem
            {
                Path = entry.Path,
                Bytes = entry.Bytes,
                IsDirectory = entry.IsDirectory,
                OlderThanHours = entry.OlderThan?.TotalHours
            }).ToList();
            // Only path, size, kind and age rule cross over; group and detail stay behind because
            // the helper does not need them to delete.
            File.WriteAllText(input, System.Text.Json.JsonSerializer.Serialize(items));

            // Both file names are quoted so a temp path containing spaces arrives as two separate
            // arguments.
            int code = Elevated.Run($"admin-clean \"{input}\" \"{output}\"");
            AdminOutcome? outcome = null;
            if (code == 0 && File.Exists(output))
            {
                outcome = System.Text.Json.JsonSerializer.Deserialize<AdminOutcome>(File.ReadAllText(output));
            }

            if (outcome is null)
            {
                // Declining the prompt is the usual reason. Keeping the earlier estimate while
                // freeing nothing would look like a working button that did nothing.
                foreach (ScanEntry entry in entries)
                {
                    result.Failed++;
                    // Only a declined prompt makes the failure line say so; otherwise just the path
                    // is listed.
                    result.Failures.Add(code == Elevated.Declined ? Loc.L("{0} (没有获得管理员授权)", entry.Path) : entry.Path);
                    progress?.Report(new ScanProgress(entry.Path, null, result.Deleted, null, null, true));
                }
                return result;
            }

            foreach (string path in outcome.Done)
            {
                result.Deleted++;
                progress?.Report(new ScanProgress(path, null, result.Deleted, null, null, false));
            }

            foreach (string path in outcome.Failed)
            {
                result.Failed++;
                result.Failures.Add(path);
                progress?.Report(new ScanProgress(path, null, result.Deleted, null, null, true));
            }

            // Freed bytes come only from the helper's count, not from the estimates sent, so
            // skipped or failed entries add nothing.
            result.FreedBytes += outcome.FreedBytes;
            return result;
        }
        finally
        {
            TryDelete(input);
            TryDelete(output);
        }
    }

    /// <summary>
    /// Replaces the scan's own estimate for these entries with the one the per-machine scan made,
    /// indexed by path so a report that was cached and reloaded is updated the same as one that was
    /// just produced.
    /// </summary>
    public static void Merge(ScanReport report, IEnumerable<AdminItem> items)
    {
        // The preview puts a placeholder where the per-machine half belongs; it is replaced or
        // removed here, never shown as if it had been measured.
        foreach (ScanGroup group in report.Groups)
        {
            // Only skipped placeholders carrying the pending badge go; entries already granted or
            // measured by the unprivileged scan stay.
            group.Entries.RemoveAll(entry => entry.Skipped && entry.Badge == Badge);
        }

        foreach (AdminItem item in items)
        {
            // A group the preview never created, such as one with only per-machine paths, is added
            // on first use.
            ScanGroup group = report.Groups.FirstOrDefault(candidate => candidate.Id == item.GroupId)
                              ?? report.AddGroup(item.GroupId, item.GroupTitle);
            // Paths compare case-insensitively, as Windows paths do, so an entry already present
            // under different casing is not added twice.
            if (group.Entries.Any(entry =>
                    string.Equals(entry.Path, item.Path, StringComparison.OrdinalIgnoreCase))) continue;

            group.Entries.Add(new ScanEntry
            {
                Path = item.Path,
                Bytes = item.Bytes,
                IsDirectory = item.IsDirectory,
                Detail = item.Detail,
                OlderThan = item.OlderThanHours is { } hours ? TimeSpan.FromHours(hours) : null,
                Badge = GrantedBadge,
                Elevated = true
            });
        }

        // A missing or declined prompt leaves no entry; a group this machine had nothing in goes.
        report.Groups.RemoveAll(group => group.Entries.Count == 0 && group.Id != "recycle");
    }

    /// <summary>How many entries are still waiting on administrator rights.</summary>
    public static int CountPending(ScanReport report) =>
        report.Groups.Sum(group => group.Entries.Count(entry => entry.Skipped && entry.Badge == Badge));

    /// <summary>
    /// The elevated half of the scan, addressed with the command line a standard account is allowed
    /// to use. It walks only the directories that need administrator rights, applies the same
    /// lifetime rules the unprivileged scan applies, and writes what it found to a temp file. The
    /// protected list still governs the deletion that follows, in this same process.
    /// </summary>
    public static int RunScan(string outputFile, CleanCatalog catalog)
    {
        // Exit code 3 means the argument is not one of this program's temp files; nothing is
        // scanned or written.
        if (!IsTempFile(outputFile)) return 3;

        ScanReport report = new SmartCleanEngine(catalog).PreviewAdmin(new ScanContext(), CancellationToken.None);
        var items = new List<AdminItem>();
        foreach (ScanGroup group in report.Groups)
        {
            foreach (ScanEntry entry in group.Entries)
            {
                // Skipped entries are left out so the unprivileged side never receives a
                // placeholder from the elevated scan.
                if (entry.Skipped) continue;
                items.Add(new AdminItem
                {
                    Path = entry.Path,
                    Bytes = entry.Bytes,
                    IsDirectory = entry.IsDirectory,
                    GroupId = group.Id,
                    GroupTitle = group.Title,
                    Detail = entry.Detail ?? "",
                    OlderThanHours = entry.OlderThan?.TotalHours
                });
            }
        }

        File.WriteAllText(outputFile, System.Text.Json.JsonSerializer.Serialize(items));
        return 0;
    }

    /// <summary>
    /// The elevated half of selective cleanup. Paths from the input file are kept only where they
    /// lie strictly under a directory the machine scan can legitimately produce, so a forged or
    /// stale request cannot widen what the program deletes.
    /// </summary>
    public static int RunClean(string inputFile, string outputFile, CleanCatalog catalog)
    {
        // Both files must pass the temp-file check before anything is read, so the helper cannot
        // be pointed at arbitrary files.
        if (!IsTempFile(inputFile) || !IsTempFile(outputFile)) return 3;

        List<AdminItem> requested =
            System.Text.Json.JsonSerializer.Deserialize<List<AdminItem>>(File.ReadAllText(inputFile)) ?? [];

        // The allowed roots are rebuilt from the catalog here rather than taken from the request,
        // so the request only ever narrows them.
        var roots = catalog.SmartClean.Where(target => target.RequiresAdmin)
            .SelectMany(target => target.Paths.SelectMany(PathGlobs.Expand)).ToList();

        var outcome = new AdminOutcome();
        var work = new List<ScanEntry>();
        foreach (AdminItem item in requested)
        {
            if (!IsStrictlyUnderAny(item.Path, roots))
            {
                // A rejected path is reported as failed, not dropped, so the caller's counts still
                // add up to what it asked for.
                outcome.Failed.Add(item.Path);
                continue;
            }

            work.Add(new ScanEntry
            {
                Path = item.Path,
                Bytes = item.Bytes,
                IsDirectory = item.IsDirectory,
                OlderThan = item.OlderThanHours is { } hours ? TimeSpan.FromHours(hours) : null
            });
        }

        // The check above plus the protected list are this property's gates; the license was
        // checked by the unprivileged process before it asked for the prompt.
        ExecutionGate.IsAllowed = () => true;

        var collector = new Collector();
        // Deletion goes to the recycle bin, so a removal made with administrator rights can still
        // be undone by hand.
        CleanResult result = Remover.Delete(
            work, new ScanContext(), collector, CancellationToken.None, recycle: true);

        outcome.FreedBytes = result.FreedBytes;
        foreach ((string path, bool failed) in collector.Finished)
        {
            (failed ? outcome.Failed : outcome.Done).Add(path);
        }

        File.WriteAllText(outputFile, System.Text.Json.JsonSerializer.Serialize(outcome));
        return 0;
    }

    private sealed class Collector : IProgress<ScanProgress>
    {
        public List<(string Path, bool Failed)> Finished { get; } = [];

        public void Report(ScanProgress value)
        {
            // Progress reports with no Failed value are intermediate and are not counted as
            // finished.
            if (value.Failed is { } failed) Finished.Add((value.Path, failed));
        }
    }

    private static bool IsStrictlyUnderAny(string path, List<string> roots)
    {
        try
        {
            // Trailing separators are trimmed so "C:\x\" and "C:\x" compare the same.
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string root in roots)
            {
                string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                // Appending the separator makes the match strict: the root itself and a sibling
                // such as "C:\Temp2" under "C:\Temp" both fail.
                if (full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // The first root that contains the path decides; a protected path is refused
                    // even when it lies under an allowed root.
                    return !Protection.IsProtected(full);
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        // A path that cannot be resolved counts as outside every root.
        return false;
    }

    // Random, so nothing another process could have planted in advance can be a name this process
    // opens; and only ever one of this program's files.
    private static string NewTempFile() =>
        Path.Combine(Path.GetTempPath(), FilePrefix + Guid.NewGuid().ToString("N") + ".json");

    private static bool IsTempFile(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // Normalised to end with exactly one separator, so a directory that only begins with
            // the temp path's name does not match.
            string prefix = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                   && Path.GetFileName(full).StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)
                   && full.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only missing-access and I/O errors are swallowed; the file is cleanup, not part of the
    /// result.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
