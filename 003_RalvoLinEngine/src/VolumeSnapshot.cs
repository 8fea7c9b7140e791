using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace RalvoLin.Engine;

/// <summary>
/// A complete picture of one boot volume, taken by the NTFS fast path or by a directory
/// walk. It keeps three things:
/// <list type="bullet">
/// <item><description>a tree whose leaves are the files that actually hold most of the data (on a walk, any smaller than <see cref="DuplicateMinimum"/> arrive as one grouped leaf per directory, marked <see cref="Node.Synthetic"/>), from which every folder's real size is added up;</description></item>
/// <item><description>a map from each folder's path to its children, ready as <c>ScanEntry</c> rows so expanding a folder is instant;</description></item>
/// <item><description>the list of files worth a fingerprint and the list worth individual review.</description></item>
/// </list>
/// Paths the user could never need are left out, so folders under a drive root
/// are kept only when they can be the user's own — <c>Windows</c>, <c>Program Files</c>
/// and such are left out — and the profile's own <c>AppData</c> is left out as well.
/// </summary>
public sealed class VolumeSnapshot
{
    /// <summary>Anything at or above this size is reviewed on its own right.</summary>
    public const long LargeFileMinimum = 50L * 1024 * 1024;

    /// <summary>The smallest file kept as its own leaf — 10 KB.</summary>
    public const long DuplicateMinimum = 10L * 1024;

    /// <summary>A higher bar for duplicate checks — 10 MB.</summary>
    public const long DuplicateCheckMinimum = 10L * 1024 * 1024;

    /// <summary>The volume table's record for the root directory.</summary>
    private const ulong RootFrn = 5;

    /// <summary>Directories a drive root never offers to the user.</summary>
    private static readonly string[] DriveSkip =
    [
        "Windows", "Program Files", "Program Files (x86)",
        "ProgramData", "System Volume Information", "Recovery", "$Recycle.Bin"
    ];

    private static readonly string[] DriveSkipFiles = ["hiberfil.sys", "pagefile.sys", "swapfile.sys"];

    private readonly Dictionary<string, FolderNode> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ScanEntry> _files = [];
    private readonly bool _inSystemFolder;
    private readonly bool _driveRoot;
    private readonly bool _rootIsProfile;
    private readonly bool _complete;

    private VolumeSnapshot(string root, bool complete)
    {
        Root = root;
        _complete = complete;
        _driveRoot = Protection.IsDriveRoot(root);
        _inSystemFolder = IsInSystemFolder(root);
        // Both sides are normalised so a trailing separator or a relative form still matches the
        // profile path.
        _rootIsProfile = string.Equals(Normalize(root), Normalize(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), StringComparison.OrdinalIgnoreCase);
    }

    public string Root { get; }
    public bool UsedSlowPath { get; private set; }
    public string? Note { get; private set; }
    public TimeSpan Elapsed { get; private set; }
    public long FilesSeen { get; private set; }

    /// <summary>
    /// Loads <paramref name="root"/>, preferring the raw volume table for a whole drive and
    /// falling back to walking the tree — for a folder, a drive the user cannot open raw, or
    /// one whose file system exposes no readable table.
    /// </summary>
    public static async Task<VolumeSnapshot> LoadAsync(
        string root, bool preferFastPath, IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken, bool complete = false)
    {
        root = Path.GetFullPath(root);
        var clock = Stopwatch.StartNew();

        // A cloud-synced folder is only walked, never read from the volume table; the walk
        // leaves out files held online, so nothing is downloaded.
        if (CloudFiles.IsInside(root))
        {
            var cloud = await Task.Run(() => Walk(root, complete, progress, cancellationToken), cancellationToken);
            cloud.UsedSlowPath = true;
            cloud.Note = Loc.L("所选位置是在线网盘的同步文件夹，为避免下载文件和误删云端数据，已跳过。");
            cloud.Elapsed = clock.Elapsed;
            return cloud;
        }

        string? note = null;
        if (preferFastPath && Protection.IsDriveRoot(root) && IsNtfs(root))
        {
            try
            {
                var files = await Task.Run(() => ReadMft(root[0], progress, cancellationToken), cancellationToken);
                var snapshot = Build(root, files, complete);
                snapshot.Note = Loc.L("已用快速通道读取这张盘。");
                snapshot.FilesSeen = files.Count;
                snapshot.Elapsed = clock.Elapsed;
                return snapshot;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or InvalidOperationException or UnauthorizedAccessException
                or Win32Exception or TimeoutException)
            {
                note = Loc.L("快速通道不可用，这次改为逐个文件夹查看。");
            }
        }

        var walked = await Task.Run(() => Walk(root, complete, progress, cancellationToken), cancellationToken);
        walked.UsedSlowPath = true;
        walked.Note = note;
        walked.Elapsed = clock.Elapsed;
        return walked;
    }

    /// <summary>What a folder contains, as rows ready for the list. Empty for a folder the
    /// scan skipped — the caller falls back to reading it directly.</summary>
    public IReadOnlyList<ScanEntry> Children(string path)
    {
        path = Normalize(path);
        if (!_folders.TryGetValue(path, out var folder)) return [];

        // Filtering runs at read time, so the same snapshot can serve a complete reading, in which
        // SkipChild hides nothing.
        return Entries(folder).Where(entry => !SkipChild(path, Path.GetFileName(entry.Path))).ToList();
    }

    /// <summary>True when the snapshot holds this folder's contents at all.</summary>
    public bool CanList(string path) => _folders.ContainsKey(Normalize(path));

    public SpaceListing? List(string path, int limit = 300)
    {
        var key = Normalize(path);
        if (!_folders.TryGetValue(key, out var folder)) return null;

        // Groups bypass SkipChild because a group name is a label, not a file name, and a label
        // starting with "$" must still show.
        var children = folder.Children.Where(child => child.Synthetic || !SkipChild(key, Path.GetFileName(child.Path)))
                                      .OrderByDescending(child => child.Bytes).ToList();
        var shown = new List<SpaceItem>(Math.Min(limit, children.Count));
        foreach (var child in children.Take(limit))
        {
            // A group stands for that many small files rather than for one folder, and a folder
            // holds the groups and folders beneath it rather than being a group.
            var count = child.IsDirectory && _folders.TryGetValue(child.Path.TrimEnd('\\'), out var below)
                ? below.Children.Sum(item => item.Count) : 0;
            shown.Add(new SpaceItem(child.Path,
                child.Synthetic ? child.Path[(child.Path.LastIndexOf('\\') + 1)..] : Path.GetFileName(child.Path.TrimEnd('\\')),
                child.Bytes, child.IsDirectory, count, child.Synthetic));
        }

        // The total covers every visible child, not just the rows shown. The last value counts the
        // rows left out; for example 450 children with a limit of 300 gives 150.
        return new SpaceListing(key, shown, children.Sum(child => child.Bytes), Math.Max(0, children.Count - shown.Count));
    }

    /// <summary>The biggest single files anywhere on the volume, for a dedicated tool.</summary>
    public IReadOnlyList<ScanEntry> LargeFiles(long minimumBytes = LargeFileMinimum, int limit = 2000)
        => _files.Where(file => file.Bytes >= minimumBytes).OrderByDescending(file => file.Bytes).Take(limit).ToList();

    /// <summary>Files worth checking for identical copies — copies under the size given
    /// recover too little to be worth a fingerprint. The caller raises the bar further to
    /// fit what the user picked the tool for.</summary>
    public IReadOnlyList<ScanEntry> Files(long minimumBytes = DuplicateMinimum)
        => _files.Where(file => file.Bytes >= minimumBytes).ToList();

    // --- Tree construction -------------------------------------------------------------

    /// <summary>Whether the root lies in one of the folders a drive root skips, or in one
    /// whose name starts with <c>$</c>; everything read from it is then excluded.</summary>
    private static bool IsInSystemFolder(string root)
    {
        var full = Path.GetFullPath(root);
        var rest = full[(Path.GetPathRoot(full)?.Length ?? 0)..].TrimStart('\\');
        var first = rest.Split('\\', 2)[0];
        // An empty first segment means the root is the drive itself, which never counts as a
        // system folder.
        return first.Length > 0 && (first.StartsWith('$') || DriveSkip.Contains(first, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>A directory a volume's root exposes that is never the user's own — checked on
    /// the folder's own name.</summary>
    private bool IsTopSkipped(string name)
        => _driveRoot && (DriveSkip.Contains(name, StringComparer.OrdinalIgnoreCase)
                          || DriveSkipFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
            || (_rootIsProfile && name.Equals("AppData", StringComparison.OrdinalIgnoreCase));

    /// <summary>Every row a folder holds, with its real total.</summary>
    private static List<ScanEntry> Entries(FolderNode folder)
        => [.. folder.Children.Select(child => new ScanEntry
        {
            Path = child.Path, Bytes = child.Bytes, IsDirectory = child.IsDirectory, Selected = false
        }).OrderByDescending(entry => entry.Bytes)];

    /// <summary>Builds the tree from the raw volume table, as every consumer knows it.</summary>
    private static VolumeSnapshot Build(string root, List<MftFile> files, bool complete)
    {
        var nodes = new Dictionary<ulong, Node>(files.Count + 1);
        foreach (var file in files)
            nodes[file.Frn] = new Node { Name = file.Name, Own = file.IsDirectory ? 0 : file.LogicalSize, IsDirectory = file.IsDirectory, Attributes = file.Attributes };

        // A volume's root carries no file name record the way a folder does.
        if (!nodes.ContainsKey(RootFrn))
            nodes[RootFrn] = new Node { Name = "", IsDirectory = true };

        foreach (var file in files)
        {
            // Every record has a node from the first pass, so this guard only matters for a record
            // whose number repeats in the list; the later record's node is the one kept.
            if (!nodes.TryGetValue(file.Frn, out var node)) continue;
            // A child whose parent is a reparse point is left unattached, so it and its subtree
            // never reach the root and are not counted.
            if (nodes.TryGetValue(file.ParentFrn, out var parent) && (parent.Attributes & NtfsMftReader.FileAttributeReparsePoint) == 0)
            {
                node.Parent = parent;
                parent.Children.Add(node);
            }
        }

        var snapshot = new VolumeSnapshot(root, complete);
        // Finish runs after every node is linked, because paths, exclusions and totals each need
        // the whole tree.
        snapshot.Finish(nodes[RootFrn]);
        return snapshot;
    }

    /// <summary>Builds the tree by reading the volume's folders directly.</summary>
    private static VolumeSnapshot Walk(string root, bool complete, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var snapshot = new VolumeSnapshot(root, complete);
        var top = new Node { Name = "", IsDirectory = true };
        var profile = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var driveRoot = snapshot._driveRoot;

        var seen = 0L;

        var crawl = new Crawl((item, self) =>
        {
            var node = (Node)item.State!;
            var directory = item.Path;
            // The reference check limits the drive-root skip to the first level; a folder lower
            // down with a matching name is still walked.
            var atDriveRoot = driveRoot && ReferenceEquals(node, top);
            var atProfile = directory.TrimEnd('\\').Equals(profile, StringComparison.OrdinalIgnoreCase);
            var small = 0L;
            var smallCount = 0;

            self.Report(directory, Interlocked.Read(ref seen));
            var local = 0L;

            NativeFind.ForEach(directory, (ref System.IO.Enumeration.FileSystemEntry entry) =>
            {
                // Files and folders held online are dropped before anything is read, so the walk
                // never triggers a download.
                if ((entry.Attributes & NativeFind.CloudMask) != 0) return;

                if (entry.IsDirectory)
                {
                    var name = entry.FileName.ToString();
                    // A complete walk does not follow reparse points, so a junction cannot loop or
                    // count the same data twice.
                    if (complete && (entry.Attributes & FileAttributes.ReparsePoint) != 0) return;
                    if (!complete && atDriveRoot && DriveSkip.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
                    if (!complete && atProfile && name.Equals("AppData", StringComparison.OrdinalIgnoreCase)) return;
                    var path = Path.Join(directory, name);
                    // Folders synced from a cloud provider are left out.
                    if (CloudFiles.IsInside(path)) return;
                    var child = new Node { Name = name, IsDirectory = true };
                    node.Children.Add(child);
                    self.Add(new CrawlItem(path, child));
                    return;
                }

                var length = entry.Length;
                // Every file counts toward FilesSeen, including zero-length ones, even though
                // those never become rows.
                local++;
                // Files under 10 KB are merged into one group per folder. Zero-length files are
                // counted but add no group row.
                if (length >= DuplicateMinimum)
                    node.Children.Add(new Node
                    {
                        Name = entry.FileName.ToString(), Own = length,
                        Attributes = (uint)entry.Attributes
                    });
                else if (length > 0)
                {
                    small += length;
                    smallCount++;
                }
            });

            // Small files travel as one grouped leaf beside the larger files, rather than as
            // one row each.
            if (smallCount > 0)
                node.Children.Add(new Node { Name = Loc.L("（{0} 个小文件）", smallCount), Own = small, Synthetic = true, Count = smallCount });

            // Published per folder so the count moves while the walk runs.
            if (local != 0) Interlocked.Add(ref seen, local);
        }, cancellationToken, progress);
        crawl.Add(new CrawlItem(root, top));
        crawl.Run();

        // The crawl may stop early on cancellation; throwing here keeps a partial tree from being
        // returned as if it were complete.
        cancellationToken.ThrowIfCancellationRequested();
        snapshot.FilesSeen = Interlocked.Read(ref seen);
        snapshot.Finish(top);
        return snapshot;
    }

    /// <summary>Paths, totals and the folder map, done once the whole tree is known.</summary>
    private void Finish(Node root)
    {
        // The trailing backslash makes a drive root and a folder build child paths the same way,
        // so "C:" becomes "C:\" and its children "C:\Users".
        Assign(root, Root.TrimEnd('\\') + "\\", this, _inSystemFolder, true);
        // Totals are added up only after Assign has dropped the cloud-held children, so folder
        // sizes never include online-only data.
        Sum(root);
        // Index runs last because each row reads the Total that Sum has just set.
        Index(root, this);
    }

    /// <summary>Gives every node its full path, drops children held by a cloud provider,
    /// lists the files worth a fingerprint and marks everything under a skipped folder as
    /// excluded.</summary>
    private static void Assign(Node node, string path, VolumeSnapshot snapshot, bool excluded, bool atRoot)
    {
        node.Path = path;

        // One sweep over the parent to drop every child that belongs to a cloud provider,
        // instead of one drop per child.
        if (node.Children.Count > 0)
            node.Children.RemoveAll(child => CloudFiles.IsOnline((FileAttributes)child.Attributes)
                || (child.IsDirectory && CloudFiles.IsInside(path.EndsWith('\\') ? path + child.Name : path + "\\" + child.Name)));

        // Excluded files stay in the tree and still count in folder totals; they are only kept out
        // of the fingerprint and review lists. Synthetic groups never enter those lists.
        if (!node.IsDirectory && !node.Synthetic && !excluded && node.Own >= DuplicateMinimum)
            snapshot._files.Add(new ScanEntry { Path = path, Bytes = node.Own, Selected = false });

        foreach (var child in node.Children)
        {
            var childPath = path.EndsWith('\\') ? path + child.Name : path + "\\" + child.Name;
            // Exclusion is passed down, so once a folder is excluded everything beneath it is too.
            // The drive and profile checks only apply to the root's direct children.
            var childExcluded = excluded
                || child.Name.StartsWith('$')       // $RECYCLE.BIN, $WinREAgent, $Snapshot …
                || (child.IsDirectory && child.Name == ".git") // VCS object store
                || (atRoot && snapshot.IsTopSkipped(child.Name));
            Assign(child, childPath, snapshot, childExcluded, false);
        }
    }

    private static long Sum(Node node)
    {
        var total = node.Own;
        foreach (var child in node.Children) total += Sum(child);
        node.Total = total;
        return total;
    }

    /// <summary>One row per folder, so it can be opened without walking its subtree again.</summary>
    private static void Index(Node node, VolumeSnapshot snapshot)
    {
        // An unnamed root keeps its path, because Assign gives every node a path, and so it gets a
        // row too.
        if (!node.IsDirectory || string.IsNullOrEmpty(node.Path)) return;

        var folder = new FolderNode();
        foreach (var child in node.Children)
        {
            folder.Children.Add(new Child(child.Path ?? "",
                child.IsDirectory ? child.Total : child.Own, child.IsDirectory, child.Synthetic,
                child.Synthetic ? child.Count : 1));
            Index(child, snapshot);
        }

        // Keys have no trailing backslash, matching Normalize, so "C:\" is stored as "C:".
        // Children and List look folders up by that same form.
        snapshot._folders[node.Path!.TrimEnd('\\')] = folder;
    }

    // --- Reading a volume --------------------------------------------------------------

    private static List<MftFile> ReadMft(char drive, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        if (Elevation.IsElevated())
        {
            // Elevated already — read the table here.
            var files = new List<MftFile>(1 << 20);
            NtfsMftReader.Read(drive, file =>
            {
                // Progress is reported on the first file and every 50,000 after, so the reading
                // loop is not slowed by reporting.
                if (files.Count % 50000 == 0)
                    progress?.Report(new ScanProgress(drive + @":\", null, files.Count));
                files.Add(file);
            }, cancellationToken);
            return files;
        }

        // A process that is not elevated hands the read to MftClient instead of opening the volume
        // itself.
        return MftClient.Read(drive, progress, cancellationToken);
    }

    private static bool IsNtfs(string root)
    {
        try { return new DriveInfo(root).DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Whether an entry is hidden from a folder's listing: names starting with <c>$</c>,
    /// <c>.git</c>, a drive root's system folders and files, and the profile's <c>AppData</c>.
    /// </summary>
    private bool SkipChild(string parent, string name)
    {
        // A complete reading hides nothing.
        if (_complete) return false;
        if (name.StartsWith('$') || name == ".git" || name == "$Recycle.Bin") return true;

        // A drive root's top level is where Windows keeps everything that is not the user's.
        if (Protection.IsDriveRoot(parent) && (DriveSkip.Contains(name, StringComparer.OrdinalIgnoreCase)
                                               || DriveSkipFiles.Contains(name, StringComparer.OrdinalIgnoreCase))) return true;

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.Equals(Normalize(parent), Normalize(profile), StringComparison.OrdinalIgnoreCase)
               && name.Equals("AppData", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>One file, folder or group of small files in the tree.</summary>
    private sealed class Node
    {
        public Node? Parent;
        public string Name = "";
        public string? Path;
        public long Own, Total;
        public bool IsDirectory, Synthetic;
        public int Count;
        public uint Attributes;
        public List<Node> Children { get; } = [];
    }

    /// <summary>One entry a folder holds.</summary>
    private sealed record Child(string Path, long Bytes, bool IsDirectory, bool Synthetic, int Count);

    /// <summary>A folder the scan visited, with everything it holds.</summary>
    private sealed class FolderNode
    {
        public List<Child> Children { get; } = [];
    }
}
