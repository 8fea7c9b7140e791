using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalvoLin.Engine;

/// <summary>
/// Reads the game platform definitions and finds what this machine actually has: installed games and
/// platform caches, including every Steam library listed in `libraryfolders.vdf` besides the default one.
/// </summary>
public sealed class GameCleanupEngine(CleanCatalog catalog)
{
    /// <summary>
    /// Set once from the constructor; every scan and GameDirectories read platform definitions
    /// through it.
    /// </summary>
    private readonly CleanCatalog _catalog = catalog;

    /// <summary>
    /// Runs the scan off the calling thread. A null category means both installed games and
    /// platform caches are collected.
    /// </summary>
    public Task<ScanReport> PreviewAsync(ScanContext context, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
        => Task.Run(() => Preview(null, context, progress, cancellationToken), cancellationToken);

    public Task<ScanReport> PreviewAsync(GameCategory category, ScanContext context,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
        => Task.Run(() => Preview(category, context, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Deletes every entry of every group in the report. Which entries take part depends on how
    /// Remover.Delete treats them, since the scan creates entries unselected.
    /// </summary>
    public Task<CleanResult> CleanAsync(ScanReport report, ScanContext context,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
        => Task.Run(() => Remover.Delete(report.Groups.SelectMany(group => group.Entries), context,
            progress, cancellationToken, true), cancellationToken);

    private ScanReport Preview(GameCategory? only, ScanContext context,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        // A null filter accepts every category, so one scan can serve both panes.
        bool Wants(GameCategory category) => only == null || only == category;

        ScanReport report = new();
        // Both groups are created up front and any that stay empty are removed at the end.
        ScanGroup games = report.AddGroup("games", Loc.L("已安装游戏"));
        ScanGroup caches = report.AddGroup("caches", Loc.L("游戏缓存"));

        foreach (GamePlatform platform in _catalog.GamePlatforms)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Cached once per platform: the library loop below would otherwise re-resolve the same roots.
            List<string> roots = ResolveRoots(platform).Select(NormalizePath).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists).ToList();
            // A running launcher holds its cache open, so its caches are listed as skipped rather
            // than offered.
            bool running = !string.IsNullOrEmpty(platform.Process) && context.ProcessIsRunning(platform.Process);

            if (Wants(GameCategory.PlatformCaches))
            {
                foreach ((string path, string what) in CachePaths(platform, roots))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Hint and registry paths may not exist on this machine, and whitelisted paths
                    // are never measured or listed.
                    if (!Directory.Exists(path) || context.Whitelist.Blocks(path)) continue;
                    progress?.Report(new ScanProgress(path, null, caches.Entries.Count, caches.Title, platform.Title));
                    long bytes = ParallelWalker.Measure(path, cancellationToken: cancellationToken, progress: progress);
                    // Empty or unreadable caches are dropped rather than shown at zero bytes.
                    if (bytes <= 0) continue;

                    string title = $"{platform.Title} · {what}";
                    // Caches always start unselected: the user picks what to delete.
                    caches.Entries.Add(running
                        ? ScanEntry.Skip(path, platform.Title, "正在运行", bytes, title)
                        : new ScanEntry { Path = path, Bytes = bytes, IsDirectory = true, Detail = platform.Title, Title = title, Selected = false });
                }
            }

            if (Wants(GameCategory.InstalledGames))
                foreach (ScanEntry entry in DiscoverGames(platform, roots, cancellationToken, progress))
                    if (entry.Bytes > 0) games.Entries.Add(entry);
        }

        // Games published through Xbox Game Pass for PC live directly on a drive in an `XboxGames` folder.
        if (Wants(GameCategory.InstalledGames))
            foreach (string xboxRoot in WorkCleanupEngine.FixedDriveRoots().Select(drive => Path.Combine(drive, "XboxGames")).Where(Directory.Exists))
                foreach (NativeFind.Item item in NativeFind.Enumerate(xboxRoot))
                {
                    // Reparse points are skipped so a junction cannot send the walk into a tree
                    // already counted.
                    if (!item.IsDirectory || item.IsReparse) continue;
                    string folder = Path.Combine(xboxRoot, item.Name);
                    // WindowsApps is reachable from XboxGames as a junction, and would count the machine twice.
                    if (item.Name.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase) || context.Whitelist.Blocks(folder)) continue;

                    ScanEntry entry = MeasureGame(folder, item.Name, "Xbox", cancellationToken, progress);
                    if (entry.Bytes > 0) games.Entries.Add(entry);
                }

        // A folder reachable both from a platform root and a drive-level folder would otherwise
        // appear twice.
        report.DropDuplicatePaths();
        // An empty group would otherwise show as a heading with no rows.
        report.Groups.RemoveAll(group => group.Entries.Count == 0);
        return report;
    }

    /// <summary>Each cache, paired with what it is called: a rooted leaf names its own target, a relative one is joined under every root.</summary>
    private static IEnumerable<(string Path, string What)> CachePaths(GamePlatform platform, List<string> roots)
    {
        // A rooted leaf may hold glob patterns, so one leaf can yield several folders, or none.
        foreach (string leaf in platform.CacheLeaves)
            if (Path.IsPathRooted(leaf))
                foreach (string path in PathGlobs.Expand(leaf))
                    yield return (NormalizePath(path), Path.GetFileName(path.TrimEnd('\\')));
            else
                foreach (string root in roots)
                    yield return (Path.Combine(root, leaf), leaf);
    }

    /// <summary>
    /// Every folder a game could be installed in, used to keep a user cleanup away from the games themselves.
    /// </summary>
    public IReadOnlyList<string> GameDirectories()
    {
        List<string> found = [];

        void Add(string path)
        {
            // Blank entries, such as a missing manifest value, are ignored before any path
            // resolution.
            if (string.IsNullOrWhiteSpace(path)) return;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return; }
            // A drive root is never added: guarding a whole drive would keep the cleanup away from
            // everything on it.
            if (!Directory.Exists(full) || Protection.IsDriveRoot(full)) return;
            // Paths are compared case-insensitively, as Windows does, so the list keeps only one
            // of each folder.
            if (found.Exists(existing => existing.Equals(full, StringComparison.OrdinalIgnoreCase))) return;
            found.Add(full);
        }

        foreach (GamePlatform platform in _catalog.GamePlatforms)
        {
            // Driver vendor roots and Minecraft launcher data are not game installs.
            if (platform.Id is "nvidia" or "amd" or "intel" or "minecraft") continue;
            // For Steam only the steamapps folder is guarded, not the whole install, which also
            // holds the client.
            if (platform.Id == "steam")
                foreach (string root in ResolveRoots(platform)) Add(Path.Combine(root, "steamapps"));
            else if (platform.Id == "epic")
                foreach (string location in EpicInstallLocations()) Add(location);
            else
                foreach (string dir in GameLibraryRoots(platform)) Add(dir);
        }
        // Xbox Game Pass folders are guarded on every fixed drive, whether or not any platform
        // definition names them.
        foreach (string drive in WorkCleanupEngine.FixedDriveRoots())
            Add(Path.Combine(drive, "XboxGames"));
        return found;
    }

    /// <summary>
    /// Epic records every installed game next to its own manifest, which catches libraries a registry
    /// lookup cannot - the launcher supports any number of them, on any drive.
    /// </summary>
    private static IEnumerable<string> EpicInstallLocations()
    {
        string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        // With no Epic launcher data on the machine the sequence is simply empty.
        if (!Directory.Exists(manifests)) yield break;

        foreach (string manifest in Directory.EnumerateFiles(manifests, "*.item"))
        {
            JsonDocument document;
            try { document = JsonDocument.Parse(File.ReadAllText(manifest)); }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { continue; }
            using (document)
            {
                string? location = document.RootElement.TryGetProperty("InstallLocation", out JsonElement value)
                    ? value.GetString() : null;
                if (!string.IsNullOrEmpty(location)) yield return location;
            }
        }
    }

    /// <summary>Known libraries, with `*:\` expanded over every drive, since game libraries move freely between them.</summary>
    private static IEnumerable<string> GameLibraryRoots(GamePlatform platform)
    {
        // Only the exact prefix `*:\` is expanded. For example, `*:\Games` on drives C and D
        // yields `C:\Games` and `D:\Games`.
        foreach (string root in platform.GameRoots)
            if (root.StartsWith(@"*:\", StringComparison.Ordinal))
                foreach (string drive in WorkCleanupEngine.FixedDriveRoots())
                    yield return Path.Combine(drive, root[3..]);
            else
                yield return root;
    }

    private static string NormalizePath(string path)
    {
        // On an unparseable path the input is returned unchanged, so the caller's Directory.Exists
        // check decides whether it is used.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    private IEnumerable<string> ResolveRoots(GamePlatform platform)
    {
        // Hints are yielded before any registry lookup, so they always reach the caller, even when
        // they do not exist.
        foreach (string hint in platform.InstallHints) yield return hint;

        if (platform.Id == "steam")
        {
            // Without a registry value, the first install hint that exists serves as the Steam
            // folder.
            string? steam = RegistryValue(platform) ?? platform.InstallHints.FirstOrDefault(Directory.Exists);
            if (string.IsNullOrEmpty(steam)) yield break;

            foreach (string library in SteamLibraries(steam)) yield return library;
            // The main Steam folder comes last; callers remove duplicates, so a library that
            // repeats it counts once.
            yield return steam;
        }
        else if (!string.IsNullOrEmpty(platform.RegistryKey))
        {
            string? folder = RegistryValue(platform);
            if (!string.IsNullOrEmpty(folder)) yield return folder;
        }
    }

    private static string? RegistryValue(GamePlatform platform)
    {
        // Both a key and a value name are needed; a hive alone gives no path.
        if (string.IsNullOrEmpty(platform.RegistryKey) || string.IsNullOrEmpty(platform.RegistryValue)) return null;
        try
        {
            using Microsoft.Win32.RegistryKey? hive = platform.RegistryHive == "HKLM"
                ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            using Microsoft.Win32.RegistryKey? key = hive.OpenSubKey(platform.RegistryKey);
            return key?.GetValue(platform.RegistryValue) as string;
        }
        catch (System.Security.SecurityException) { return null; }
    }

    /// <summary>Every library Steam lists in `libraryfolders.vdf`. A plain text scan: only the `path` entries matter here.</summary>
    private static IEnumerable<string> SteamLibraries(string steam)
    {
        // Both known locations of libraryfolders.vdf are read; the resulting duplicates are
        // removed by the caller.
        foreach (string file in new[] { @"steamapps\libraryfolders.vdf", @"config\libraryfolders.vdf" })
        {
            string path = Path.Combine(steam, file);
            if (!File.Exists(path)) continue;
            string text;
            // A locked or unreadable file lists no libraries rather than ending the scan.
            try { text = File.ReadAllText(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (Match match in Regex.Matches(text, "\"path\"\\s+\"((?:\\\\.|[^\"])*)\""))
            {
                // VDF escapes backslashes, so `D:\\SteamLibrary` has to become `D:\SteamLibrary`.
                string library = Regex.Unescape(match.Groups[1].Value).Replace("\\\\", @"\");
                if (!string.IsNullOrWhiteSpace(library)) yield return library;
            }
        }
    }

    private IEnumerable<ScanEntry> DiscoverGames(GamePlatform platform, List<string> roots,
        CancellationToken cancellationToken, IProgress<ScanProgress>? progress)
    {
        if (platform.Id == "steam")
        {
            foreach (string root in roots)
            {
                string common = Path.Combine(root, "steamapps", "common");
                if (!Directory.Exists(common)) continue;
                foreach (NativeFind.Item item in NativeFind.Enumerate(common))
                {
                    // Steamworks Shared holds shared redistributables, not a game; a junction leads
                    // to a folder counted elsewhere.
                    if (!item.IsDirectory || item.IsReparse || item.Name.Equals("Steamworks Shared", StringComparison.OrdinalIgnoreCase)) continue;
                    yield return MeasureGame(Path.Combine(common, item.Name), item.Name, platform.Title, cancellationToken, progress);
                }
            }
        }
        else if (platform.Id == "epic")
        {
            // Manifests are the authoritative list of installs, including any library the registry misses.
            string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(manifests)) yield break;

            foreach (string manifest in Directory.EnumerateFiles(manifests, "*.item"))
            {
                JsonDocument document;
                // A malformed, locked or unreadable manifest is skipped, not the whole scan.
                try { document = JsonDocument.Parse(File.ReadAllText(manifest)); }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { continue; }
                using (document)
                {
                    JsonElement root = document.RootElement;
                    string? folder = root.TryGetProperty("InstallLocation", out JsonElement path) ? path.GetString() : null;
                    // Without a DisplayName the folder's last segment serves as the title, and the
                    // full path when that is null too.
                    string? name = root.TryGetProperty("DisplayName", out JsonElement display) ? display.GetString() : Path.GetFileName(folder);
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        yield return MeasureGame(folder, name ?? folder, platform.Title, cancellationToken, progress);
                }
            }
        }
        else if (platform.Id == "minecraft")
        {
            // Worlds and saves are irreplaceable, so no install is offered.
        }
        else
        {
            foreach (string library in GameLibraryRoots(platform).Select(NormalizePath).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(library)) continue;
                foreach (NativeFind.Item item in NativeFind.Enumerate(library))
                    if (item.IsDirectory && !item.IsReparse)
                        yield return MeasureGame(Path.Combine(library, item.Name), item.Name, platform.Title, cancellationToken, progress);
            }
        }
    }

    private static ScanEntry MeasureGame(string path, string name, string platform, CancellationToken cancellationToken, IProgress<ScanProgress>? progress)
    {
        progress?.Report(new ScanProgress(path, null, 0, Loc.L("已安装游戏"), name));
        // A folder that vanished since enumeration is reported at zero bytes, which callers then
        // drop.
        long bytes = Directory.Exists(path) ? ParallelWalker.Measure(path, cancellationToken: cancellationToken, progress: progress) : 0;
        return new ScanEntry
            { Path = path, Bytes = bytes, IsDirectory = true, Detail = platform, Title = name, IconPath = bytes > 0 ? FindGameExecutable(path) : null, Selected = false };
    }

    /// <summary>The game's own executable - the most likely one in its install root or its first subfolders. Bounded: never the whole tree.</summary>
    private static string? FindGameExecutable(string folder)
    {
        try
        {
            string? direct = PickExecutable(folder);
            if (direct != null) return direct;

            int subfolders = 0;
            foreach (NativeFind.Item item in NativeFind.Enumerate(folder))
            {
                // The counter still advances past the cap, but only the first 12 subfolders are
                // searched, which keeps large installs cheap.
                if (!item.IsDirectory || item.IsReparse || subfolders++ >= 12) continue;
                string? inner = PickExecutable(Path.Combine(folder, item.Name));
                if (inner != null) return inner;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>Installers, helpers and crash reporters share the executable list with the game itself.</summary>
    private static readonly Regex NotTheGame = new(
        "unins|crash|setup|redist|install|updater|launcherhelper|easyanticheat|beservice|cefsub|dxwebsetup|vcredist|dotnet|helper|report",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The largest executable wins: in a game folder that is usually the game.</summary>
    internal static string? PickExecutable(string directory)
    {
        string? best = null;
        // Starts below zero so that even a zero-byte executable can be chosen.
        long largest = -1;
        foreach (NativeFind.Item file in NativeFind.Enumerate(directory))
            if (!file.IsDirectory && file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && !NotTheGame.IsMatch(file.Name) && file.Size > largest)
            {
                largest = file.Size;
                best = Path.Combine(directory, file.Name);
            }
        return best;
    }
}
