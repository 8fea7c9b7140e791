using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace RalvoLin.Engine;

/// <summary>
/// Cleanup of work leftovers, driven by the catalog: developer caches, project dependencies and
/// build output, Android simulators, project logs, and large audio and video files. Game
/// libraries and protected folders are never offered. Media goes to the recycle bin; the rest is
/// deleted.
/// </summary>
public sealed class WorkCleanupEngine(CleanCatalog catalog, IReadOnlyList<string>? gameDirectories)
{
    private const string MediaGroup = "media";

    /// <summary>A log written this recently may still be open in a running tool: shown, never selectable.</summary>
    private static readonly TimeSpan LiveLogAge = TimeSpan.FromMinutes(10);

    /// <summary>Folders a drive root holds that belong to Windows or to installed programs.</summary>
    private static readonly HashSet<string> SystemFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "System Volume Information", "Recovery", "PerfLogs",
    };

    private readonly CleanCatalog _catalog = catalog;
    private IReadOnlyList<string>? _gameDirectories = gameDirectories;

    public Task<ScanReport> PreviewAsync(WorkCategory category, ScanContext context,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken) =>
        Task.Run(() => Preview(category, context, progress, cancellationToken), cancellationToken);

    /// <summary>Removes the selected entries of a report; a media report goes to the recycle bin.</summary>
    public Task<CleanResult> CleanAsync(ScanReport report, ScanContext context,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken) =>
        Task.Run(() => Remover.Delete(report.Groups.SelectMany(group => group.Entries), context, progress,
            cancellationToken, true, recycle: report.Groups.Any(group => group.Id == MediaGroup)), cancellationToken);

    /// <summary>Every ready fixed drive, as "C:\".</summary>
    public static IEnumerable<string> FixedDriveRoots() =>
        DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .Select(drive => drive.RootDirectory.FullName);

    private ScanReport Preview(WorkCategory category, ScanContext context,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var games = _gameDirectories ??= new GameCleanupEngine(_catalog).GameDirectories();
        bool Offered(string path) => !Protection.IsProtected(path) && !context.Whitelist.Blocks(path)
            && !games.Any(game => Protection.IsUnder(path, game) || Protection.IsUnder(game, path));

        var report = new ScanReport();
        switch (category)
        {
            case WorkCategory.DevCaches:
                Targets(report.AddGroup("caches", Loc.L("开发缓存")), _catalog.WorkCaches, null, Offered, context, progress, cancellationToken);
                break;
            case WorkCategory.Simulators:
                Targets(report.AddGroup("simulators", Loc.L("模拟器")), _catalog.Simulators,
                    Loc.L("删除后需要重新创建或下载"), Offered, context, progress, cancellationToken);
                break;
            case WorkCategory.DevDependencies:
            case WorkCategory.Logs:
                Projects(report.AddGroup(category == WorkCategory.Logs ? "logs" : "dependencies",
                        category == WorkCategory.Logs ? Loc.L("项目日志") : Loc.L("项目依赖与构建目录")),
                    category == WorkCategory.DevDependencies, games, Offered, progress, cancellationToken);
                break;
            default:
                Media(report.AddGroup(MediaGroup, Loc.L("大型音视频文件")), games, Offered, progress, cancellationToken);
                break;
        }

        // Rows that cannot be undone go below the rest, the biggest first within each part.
        foreach (var group in report.Groups)
            group.Entries.Sort((left, right) => Flagged(left) != Flagged(right)
                ? Flagged(left).CompareTo(Flagged(right)) : right.Bytes.CompareTo(left.Bytes));
        report.DropDuplicatePaths();
        report.Groups.RemoveAll(group => group.Entries.Count == 0);
        return report;
    }

    private static bool Flagged(ScanEntry entry) => entry.Reinstall || entry.Risk is not null;

    /// <summary>Catalog targets, one row per folder a path names; a running process leaves its folders skipped.</summary>
    private static void Targets(ScanGroup group, IReadOnlyList<CleanTarget> targets, string? risk, Func<string, bool> offered,
        ScanContext context, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        foreach (var target in targets)
        {
            bool running = !string.IsNullOrEmpty(target.Process) && context.ProcessIsRunning(target.Process);
            var minAge = target.MinAgeHours is { } hours ? TimeSpan.FromHours(hours) : (TimeSpan?)null;
            foreach (var path in target.Paths.SelectMany(PathGlobs.Expand))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Directory.Exists(path) || !offered(path)) continue;
                progress?.Report(new ScanProgress(path, null, group.Entries.Count, group.Title, target.Title));
                long bytes = ParallelWalker.Measure(path, context.UtcNow - minAge, cancellationToken, progress);
                if (bytes <= 0) continue;
                string title = $"{target.Title} · {Path.GetFileName(path.TrimEnd('\\'))}";
                group.Entries.Add(running
                    ? ScanEntry.Skip(path, target.Title, "正在运行", bytes, title)
                    : new ScanEntry
                    {
                        Path = path, Bytes = bytes, IsDirectory = true, Title = title, Detail = target.Title,
                        OlderThan = minAge, Risk = risk, Selected = target.DefaultSelected && risk is null,
                    });
            }
        }
    }

    /// <summary>
    /// Projects are folders holding a marker file. Beside a marker, artifact folders (and the
    /// ambiguous names, which count nowhere else) are dependencies or build output; inside a
    /// project, files named like logs are its logs.
    /// </summary>
    private void Projects(ScanGroup group, bool artifacts, IReadOnlyList<string> games, Func<string, bool> offered,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var markers = new HashSet<string>(_catalog.ProjectMarkers, StringComparer.OrdinalIgnoreCase);
        var artifactNames = new HashSet<string>(_catalog.ProjectArtifactNames, StringComparer.OrdinalIgnoreCase);
        var ambiguous = new HashSet<string>(_catalog.AmbiguousArtifactNames, StringComparer.OrdinalIgnoreCase);
        var logName = new Regex(_catalog.LogNamePattern, RegexOptions.CultureInvariant);
        var live = DateTimeOffset.UtcNow - LiveLogAge;
        var found = new ConcurrentBag<(string Path, string Project)>();
        var logs = new ConcurrentBag<ScanEntry>();

        foreach (var root in SearchRoots(_catalog.ProjectSearchRoots))
        {
            progress?.Report(new ScanProgress(root, null, found.Count + logs.Count, group.Title, Loc.L("项目文件夹")));
            Walk(root, games, progress, cancellationToken, (folder, items, above) =>
            {
                bool isProject = items.Any(item => !item.IsDirectory && (markers.Contains(item.Name)
                    || _catalog.ProjectMarkerGlobs.Any(glob => PathGlobs.IsMatch(item.Name, glob))));
                var project = isProject ? folder : (string?)above;
                foreach (var item in items)
                {
                    if (item.IsReparse || item.IsCloud) continue;
                    string path = Path.Combine(folder, item.Name);
                    if (artifacts && isProject && item.IsDirectory
                        && (artifactNames.Contains(item.Name) || ambiguous.Contains(item.Name)) && offered(path))
                        found.Add((path, folder));
                    else if (!artifacts && project is not null && !item.IsDirectory && logName.IsMatch(item.Name) && offered(path))
                        logs.Add(item.LastWriteUtc > live
                            ? ScanEntry.Skip(path, project, "正在写入", item.Size, item.Name)
                            : new ScanEntry
                            {
                                Path = path, Bytes = item.Size, Title = item.Name, Detail = project,
                                Risk = Loc.L("删除后无法找回"), Selected = false,
                            });
                }
                return project;
            }, (folder, name, project) => artifactNames.Contains(name) || (ambiguous.Contains(name) && project as string == folder));
        }

        group.Entries.AddRange(logs);
        foreach (var (path, project) in found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string name = Path.GetFileName(project.TrimEnd('\\'));
            progress?.Report(new ScanProgress(path, null, group.Entries.Count, group.Title, name));
            long bytes = ParallelWalker.Measure(path, null, cancellationToken, progress);
            if (bytes > 0)
                group.Entries.Add(new ScanEntry
                {
                    Path = path, Bytes = bytes, IsDirectory = true, Title = $"{Path.GetFileName(path)} · {name}",
                    Detail = project, Reinstall = true, Selected = false,
                });
        }
    }

    /// <summary>Audio and video files over the catalog's sizes, in the media folders and on the other drives.</summary>
    private void Media(ScanGroup group, IReadOnlyList<string> games, Func<string, bool> offered,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var music = new HashSet<string>(_catalog.MusicExtensions, StringComparer.OrdinalIgnoreCase);
        var video = new HashSet<string>(_catalog.VideoExtensions, StringComparer.OrdinalIgnoreCase);
        var found = new ConcurrentBag<ScanEntry>();
        foreach (var root in SearchRoots(_catalog.MediaRoots))
        {
            progress?.Report(new ScanProgress(root, null, found.Count, group.Title, Path.GetFileName(root.TrimEnd('\\'))));
            Walk(root, games, progress, cancellationToken, (folder, items, _) =>
            {
                foreach (var item in items)
                {
                    if (item.IsDirectory || item.IsReparse || item.IsCloud) continue;
                    string extension = Path.GetExtension(item.Name);
                    bool large = music.Contains(extension) ? item.Size >= _catalog.MusicMinBytes
                        : video.Contains(extension) && item.Size >= _catalog.VideoMinBytes;
                    string path = Path.Combine(folder, item.Name);
                    if (large && offered(path))
                        found.Add(new ScanEntry { Path = path, Bytes = item.Size, Title = item.Name, Detail = folder, Selected = false });
                }
                return null;
            });
        }
        group.Entries.AddRange(found);
    }

    /// <summary>The catalog's folders, then every fixed drive other than the ones those folders and Windows are on.</summary>
    private static IEnumerable<string> SearchRoots(IReadOnlyList<string> folders)
    {
        var taken = folders.Append(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).Where(path => path.Length > 0).ToList();
        return folders.Concat(FixedDriveRoots().Where(drive => !taken.Any(path => Protection.IsUnder(path, drive))))
            .Where(Directory.Exists);
    }

    /// <summary>
    /// Walks the folders under <paramref name="root"/> on a parallel crawl. Links, folders held
    /// online, hidden tool folders, game libraries, a drive's system folders and the profile's
    /// AppData are never entered, nor what <paramref name="keepOut"/> names. The visitor sees each
    /// folder's listing with the state of the folder above and returns the state for its children.
    /// </summary>
    private static void Walk(string root, IReadOnlyList<string> games, IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken, Func<string, List<NativeFind.Item>, object?, object?> visit,
        Func<string, string, object?, bool>? keepOut = null)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        long seen = 0;
        var crawl = new Crawl((item, self) =>
        {
            self.Report(item.Path, Interlocked.Increment(ref seen));
            var items = NativeFind.Enumerate(item.Path);
            var state = visit(item.Path, items, item.State);
            bool driveRoot = Protection.IsDriveRoot(item.Path);
            bool atProfile = item.Path.TrimEnd('\\').Equals(profile, StringComparison.OrdinalIgnoreCase);
            foreach (var child in items)
            {
                if (!child.IsDirectory || child.IsReparse || child.IsCloud || child.Name[0] is '.' or '$') continue;
                if ((driveRoot && SystemFolders.Contains(child.Name))
                    || (atProfile && child.Name.Equals("AppData", StringComparison.OrdinalIgnoreCase))
                    || (keepOut?.Invoke(item.Path, child.Name, state) ?? false)) continue;
                string path = Path.Combine(item.Path, child.Name);
                if (games.Any(game => Protection.IsUnder(path, game))) continue;
                self.Add(new CrawlItem(path, state));
            }
        }, cancellationToken, progress);
        crawl.Add(new CrawlItem(root, null));
        crawl.Run();
        cancellationToken.ThrowIfCancellationRequested();
    }
}
