/*
 * Builds a cleanup preview from the catalog, then deletes what that preview selected. Preview
 * turns smart-clean targets, app caches, browser cache folders and the recycle bin into ScanEntry
 * items in ScanReport groups. Running, blocked or admin-only items stay listed as skipped entries
 * and are explained in report notes. CleanAsync splits the deletion three ways: non-elevated
 * entries go to Remover, selected elevated entries go to AdminClean, and the recycle bin is
 * emptied directly. The catalog is the only state held, and it is only read.
 */
using System.IO;

namespace RalvoLin.Engine;

/// <summary>智能清理:机制由内建目录表驱动。</summary>
public sealed class SmartCleanEngine
{
    private readonly CleanCatalog _catalog;

    public SmartCleanEngine(CleanCatalog catalog) => _catalog = catalog;

    /// <summary>预览:只扫描,不删除。</summary>
    public Task<ScanReport> PreviewAsync(ScanContext context, IProgress<ScanProgress>? progress, CancellationToken cancellationToken) =>
        Task.Run(
            () => Preview(context, progress, cancellationToken),
            cancellationToken);

    public Task<CleanResult> CleanAsync(ScanReport report, ScanContext context, IProgress<ScanProgress>? progress, CancellationToken cancellationToken) =>
        Task.Run(
            () =>
            {
                // Every non-elevated entry outside the recycle group goes to Remover. The recycle
                // group is left out because its entry's Path is a display label, not a filesystem
                // path.
                var result = Remover.Delete(
                    report.Groups
                        .Where(group => group.Id != "recycle")
                        .SelectMany(group => group.Entries)
                        .Where(entry => !entry.Elevated),
                    context,
                    progress,
                    cancellationToken,
                    true);

                // 这些项需要系统权限:留给提权辅助删。
                var elevated = report.Groups.SelectMany(group => group.Entries)
                    .Where(entry => entry.Elevated && entry.Selected).ToList();
                // The helper's counts and messages are added to the same result, so the caller
                // gets one total across both deletion paths.
                if (elevated.Count > 0)
                {
                    var extra = AdminClean.Clean(elevated, progress, true);
                    result.Deleted += extra.Deleted;
                    result.Failed += extra.Failed;
                    result.FreedBytes += extra.FreedBytes;
                    result.Failures.AddRange(extra.Failures);
                }

                // The bin is emptied only when its entry is selected. Its size is queried before
                // Empty so that FreedBytes records what was there. The whole bin counts as one
                // deleted item, however many files it held.
                var recycle = report.Groups.FirstOrDefault(group => group.Id == "recycle");
                if (recycle is not null && recycle.Entries.Any(entry => entry.Selected))
                {
                    try
                    {
                        // A gate refusal is treated like an IO or access error: it becomes one
                        // recorded failure and the clean does not stop. Other exception types
                        // propagate.
                        ExecutionGate.Require();
                        var bytes = context.RecycleBin.Query().bytes;
                        context.RecycleBin.Empty();
                        result.Deleted++;
                        result.FreedBytes += bytes;
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or LicenseRequiredException)
                    {
                        result.Failed++;
                        result.Failures.Add(exception.Message);
                    }
                }

                return result;
            },
            cancellationToken);

    /// <summary>
    /// Both error-report ids map to wer, thumbnails and inetCache map to system, and any other id
    /// lands in temp. Preview and PreviewAdmin share this mapping, so a target gets the same group
    /// either way.
    /// </summary>
    private static (string groupId, string title) GroupOf(CleanTarget target) => target.Id switch
    {
        "werUser" or "werSystem" => ("wer", Loc.L("错误报告")),
        "thumbnails" or "inetCache" => ("system", Loc.L("系统缓存")),
        _ => ("temp", Loc.L("临时文件")),
    };

    /// <summary>只预览需要管理员权限的目标。</summary>
    public ScanReport PreviewAdmin(ScanContext context, CancellationToken cancellationToken)
    {
        var report = new ScanReport();
        // Only targets marked RequiresAdmin are scanned. Unlike Preview, this method checks no
        // elevation and reports no progress.
        foreach (var target in _catalog.SmartClean.Where(target => target.RequiresAdmin))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (groupId, title) = GroupOf(target);
            // A group is created the first time a target maps to it, so groups appear in the order
            // of their first target in the catalog.
            var group = report.Groups.FirstOrDefault(item => item.Id == groupId) ?? report.AddGroup(groupId, title);
            AddTarget(report, group, target, context, null, cancellationToken);
        }

        report.DropDuplicatePaths();
        report.Groups.RemoveAll(group => group.Entries.Count == 0);
        return report;
    }

    private ScanReport Preview(ScanContext context, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var report = new ScanReport();
        var elevated = Elevation.IsElevated();
        foreach (var target in _catalog.SmartClean)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (groupId, title) = GroupOf(target);
            var group = report.Groups.FirstOrDefault(item => item.Id == groupId) ?? report.AddGroup(groupId, title);

            // Without rights, an admin-only target is not scanned. Instead it adds a note and a
            // skipped placeholder entry carrying AdminClean's badge, so its group stays visible.
            if (target.RequiresAdmin && !elevated)
            {
                report.Notes.Add(Loc.L("{0}需要管理员权限，这次先跳过。", target.Title));
                group.Entries.Add(ScanEntry.Skip(FirstPath(target), target.Title, AdminClean.Badge));
                continue;
            }

            AddTarget(report, group, target, context, progress, cancellationToken);
        }

        var apps = report.AddGroup("apps", Loc.L("应用缓存"));
        foreach (var target in _catalog.AppCaches)
            AddTarget(report, apps, target, context, progress, cancellationToken);

        // 浏览器:只收集目录表里列出的缓存叶子目录。
        var browsers = report.AddGroup("browsers", Loc.L("浏览器缓存"));
        foreach (var root in _catalog.BrowserProfileRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A root counts as running when its process is running or the catalog blocks the root
            // path. Every leaf under it is still measured and listed, but deselected and marked
            // skipped.
            var running = (!string.IsNullOrEmpty(root.Process) && context.ProcessIsRunning(root.Process))
                          || _catalog.IsBlocked(root.Path, context);
            if (running)
                report.Notes.Add(Loc.L("{0}正在运行，缓存先留着。", root.Title));

            if (!Directory.Exists(root.Path))
                continue;
            // Depth 3 matches names up to four directory levels below the root. The depth-3 call
            // checks the root's children, and the recursion ends after the depth-0 call.
            foreach (var leaf in FindLeaves(root.Path, _catalog.BrowserLeafNames, 3))
            {
                // Whitelisted leaves are dropped entirely, whereas blocked ones stay listed as
                // skipped.
                if (context.Whitelist.Blocks(leaf)) continue;
                var blocked = running || _catalog.IsBlocked(leaf, context);
                progress?.Report(new(leaf, null, browsers.Entries.Count, browsers.Title, root.Title));
                var bytes = ParallelWalker.Measure(leaf, null, cancellationToken, progress);
                if (bytes <= 0) continue;
                browsers.Entries.Add(new ScanEntry
                {
                    Path = leaf,
                    Bytes = bytes,
                    IsDirectory = true,
                    Detail = root.Title,
                    Selected = !blocked,
                    Skipped = blocked,
                    Badge = blocked ? "正在运行" : null,
                });
            }
        }

        // The bin gets a group only when it holds bytes or items.
        progress?.Report(new(Loc.L("回收站"), null, 0, Loc.L("回收站"), Loc.L("已删除文件的暂存位置")));
        var (recycleBytes, recycleCount) = context.RecycleBin.Query();
        if (recycleBytes > 0 || recycleCount > 0)
        {
            report.AddGroup("recycle", Loc.L("回收站")).Entries.Add(new ScanEntry
            {
                Path = Loc.L("回收站"),
                Bytes = recycleBytes,
                IsDirectory = false,
                Detail = Loc.L("{0} 项", recycleCount),
            });
        }

        report.DropDuplicatePaths();
        report.Groups.RemoveAll(group => group.Entries.Count == 0 && group.Id != "recycle");
        return report;
    }

    /// <summary>
    /// A matching file becomes one entry. A matching directory adds each of its direct children as
    /// a separate entry, not itself. Blocked items stay listed, deselected and skipped.
    /// Whitelisted, protected, cloud and reparse items are left out.
    /// </summary>
    private void AddTarget(ScanReport report, ScanGroup group, CleanTarget target, ScanContext context,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var running = !string.IsNullOrEmpty(target.Process) && context.ProcessIsRunning(target.Process);
        if (running)
            report.Notes.Add(Loc.L("{0}正在运行，缓存先留着。", target.Title));

        var minAge = target.MinAgeHours is { } hours ? TimeSpan.FromHours(hours) : (TimeSpan?)null;
        // With MinAgeHours 24 and UtcNow at 12:00 on day 2, the cutoff is 12:00 on day 1. A file
        // written at 13:00 on day 1 is newer than that and is skipped. A null MinAgeHours gives no
        // cutoff, so age is not checked.
        var cutoff = minAge is null ? null : (DateTimeOffset?)context.UtcNow - minAge;

        foreach (var pattern in target.Paths)
        foreach (var path in PathGlobs.Expand(pattern))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (context.Whitelist.Blocks(path)) continue;
            var blocked = running || _catalog.IsBlocked(path, context);
            progress?.Report(new(path, null, group.Entries.Count, group.Title, target.Title));

            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                // 云同步文件夹里可能是占位文件,读了就触发下载:绝不碰。
                if (CloudFiles.IsInside(path) || CloudFiles.IsOnline(info.Attributes)) continue;
                if (cutoff is not null && new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) > cutoff) continue;
                group.Entries.Add(new ScanEntry
                {
                    Path = path,
                    Bytes = info.Length,
                    OlderThan = minAge,
                    Selected = target.DefaultSelected && !blocked,
                    Skipped = blocked,
                    Badge = blocked ? "正在运行" : null,
                    Detail = target.Title,
                });
            }
            else if (Directory.Exists(path))
            {
                foreach (var child in NativeFind.Enumerate(path))
                {
                    // Reparse points are skipped so that links are not followed into other
                    // folders.
                    if (child.IsReparse || child.IsCloud) continue;
                    var childPath = Path.Combine(path, child.Name);
                    if (Protection.IsProtected(childPath) || context.Whitelist.Blocks(childPath)) continue;
                    var childBlocked = blocked || _catalog.IsBlocked(childPath, context);

                    long bytes;
                    // Subdirectories are sized by ParallelWalker with the same cutoff. A file
                    // child is checked against the cutoff here, and its own size is used.
                    if (child.IsDirectory)
                        bytes = ParallelWalker.Measure(childPath, cutoff, cancellationToken, progress);
                    else
                    {
                        if (cutoff is not null && child.LastWriteUtc > cutoff) continue;
                        bytes = child.Size;
                    }

                    if (bytes <= 0) continue;
                    group.Entries.Add(new ScanEntry
                    {
                        Path = childPath,
                        Bytes = bytes,
                        IsDirectory = child.IsDirectory,
                        OlderThan = minAge,
                        Selected = target.DefaultSelected && !childBlocked,
                        Skipped = childBlocked,
                        Badge = childBlocked ? "正在运行" : null,
                        Detail = target.Title,
                    });
                }
            }
        }
    }

    /// <summary>
    /// Gives the placeholder path for a skipped target: the first expansion of any pattern,
    /// otherwise the first raw pattern, otherwise the title when the target has no paths.
    /// </summary>
    private static string FirstPath(CleanTarget target)
    {
        foreach (var pattern in target.Paths)
            if (PathGlobs.Expand(pattern).FirstOrDefault() is { } path)
                return path;
        return target.Paths.FirstOrDefault() ?? target.Title;
    }

    /// <summary>在 root 下最多 depth 层里找叶子目录(Cache/Code Cache/…)。</summary>
    private static IEnumerable<string> FindLeaves(string root, IReadOnlyList<string> leaves, int depth)
    {
        // A negative depth ends the recursion. Results are produced lazily as the caller iterates.
        if (depth < 0 || !Directory.Exists(root))
            yield break;
        foreach (var child in NativeFind.Enumerate(root))
        {
            if (!child.IsDirectory || child.IsReparse || child.IsCloud) continue;
            var path = Path.Combine(root, child.Name);
            // Names match case-insensitively. A matching directory is returned without being
            // searched further, so caches nested inside a match are not listed separately.
            if (leaves.Contains(child.Name, StringComparer.OrdinalIgnoreCase))
                yield return path;
            else
                foreach (var nested in FindLeaves(path, leaves, depth - 1))
                    yield return nested;
        }
    }
}
