using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RalvoLin.Engine;

/// <summary>
/// One place a given kind of file can be - browser cache directories, per-platform game cache
/// folders and so on. Adding coverage normally means adding a row to the catalog instead of code.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Maintainability", "CA1515:Consider making public types internal", Justification = "Public for now.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Design", "CA1056:URI-like properties should not be strings", Justification = "JSON string fields.")]
public sealed class CleanTarget
{
    public string Id { get; set; } = "";

    /// <summary>
    /// Can be a localization key; it is resolved in the current language when read, while
    /// <see cref="TitleKey"/> keeps the raw value.
    /// </summary>
    public string Title
    {
        // Resolved on every read, so a language change shows up without reloading the catalog.
        get => Loc.L(_title);
        set => _title = value;
    }

    /// <summary>The raw key or literal, so the UI can re-translate later.</summary>
    [JsonIgnore]
    public string TitleKey => _title;

    private string _title = "";
    public List<string> Paths { get; set; } = [];

    /// <summary>True deletes the directory's contents while keeping the empty root (most caches); false deletes the path itself.</summary>
    public bool RecursiveContents { get; set; } = true;

    /// <summary>
    /// Only entries untouched for at least this many hours qualify. 24 for in-app-regenerated
    /// caches, so a job that is still running right now is not raced.
    /// </summary>
    public int? MinAgeHours { get; set; }

    /// <summary>
    /// Needs administrator rights, so the scan and the deletion go through an elevated helper.
    /// </summary>
    public bool RequiresAdmin { get; set; }

    /// <summary>
    /// When this process is running, the target is skipped entirely - cleaning a browser while it
    /// is open is how its caches get corrupted.
    /// </summary>
    public string? Process { get; set; }

    public bool DefaultSelected { get; set; } = true;
}

/// <summary>Per-browser roots that contain named cache leaves one level down.</summary>
public sealed class BrowserRoot
{
    public string Title
    {
        get => Loc.L(_title);
        set => _title = value;
    }

    [JsonIgnore]
    public string TitleKey => _title;

    private string _title = "";
    public string Process { get; set; } = "";
    public string Path { get; set; } = "";
}

/// <summary>
/// Any of these processes being alive means the browser may be mid-write. Skip rather than warn -
/// a half-deleted cache during active use can make a browser slow to start afterwards.
/// </summary>
public sealed class ProcessGateRule
{
    public string Process { get; set; } = "";
    public List<string> PathContains { get; set; } = [];
}

/// <summary>One game platform: how to find its install directory and where its caches and games live.</summary>
public sealed class GamePlatform
{
    public string Id { get; set; } = "";

    public string Title
    {
        get => Loc.L(_title);
        set => _title = value;
    }

    [JsonIgnore]
    public string TitleKey => _title;

    private string _title = "";
    public string Process { get; set; } = "";
    public List<string> InstallHints { get; set; } = [];
    public List<string> CacheLeaves { get; set; } = [];
    public List<string> GameRoots { get; set; } = [];

    // Where the install directory is recorded in the registry.
    public string? RegistryHive { get; set; }
    public string? RegistryKey { get; set; }
    public string? RegistryValue { get; set; }
}

/// <summary>
/// Everything the scans need, read from one JSON catalog.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Maintainability", "CA1515:Consider making public types internal", Justification = "Public for now.")]
public sealed class CleanCatalog
{
    /// <summary>
    /// Matches names ending in ".log", optionally followed by a rotation suffix that starts with a
    /// digit and an optional ".gz", ignoring case: "app.log", "app.log.1", "app.log.2024-01.gz".
    /// </summary>
    private const string DefaultLogNamePattern = @"(?i)\.log(\.[0-9][0-9._-]*)?(\.gz)?$";

    public IReadOnlyList<string> BrowserLeafNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<BrowserRoot> BrowserProfileRoots { get; init; } = Array.Empty<BrowserRoot>();
    public IReadOnlyList<ProcessGateRule> ProcessGates { get; init; } = Array.Empty<ProcessGateRule>();
    public IReadOnlyList<CleanTarget> SmartClean { get; init; } = Array.Empty<CleanTarget>();

    public IReadOnlyList<CleanTarget> AppCaches { get; init; } = Array.Empty<CleanTarget>();
    public IReadOnlyList<CleanTarget> WorkCaches { get; init; } = Array.Empty<CleanTarget>();

    public IReadOnlyList<string> ProjectArtifactNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AmbiguousArtifactNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ProjectMarkers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ProjectMarkerGlobs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ProjectSearchRoots { get; init; } = Array.Empty<string>();

    public IReadOnlyList<CleanTarget> Simulators { get; init; } = Array.Empty<CleanTarget>();

    public IReadOnlyList<string> MediaRoots { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MusicExtensions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> VideoExtensions { get; init; } = Array.Empty<string>();
    /// <summary>
    /// 8388608 is 8 MiB and 52428800 is 50 MiB; Load keeps them for a key the catalog file leaves
    /// out.
    /// </summary>
    public long MusicMinBytes { get; init; } = 8388608L;
    public long VideoMinBytes { get; init; } = 52428800L;
    public string LogNamePattern { get; init; } = DefaultLogNamePattern;

    public IReadOnlyList<GamePlatform> GamePlatforms { get; init; } = Array.Empty<GamePlatform>();

    public static string DefaultPath() =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "clean_targets.json");

    /// <summary>
    /// Reads the catalog off disk. Paths in it may contain %ENV% placeholders (like %TEMP%), which
    /// are expanded with <paramref name="environment"/> at load time.
    /// </summary>
    public static CleanCatalog Load(string? path = null,
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        path ??= DefaultPath();
        environment ??= SystemEnvironment();
        // A missing file or malformed JSON throws here; only a literal JSON null turns into the
        // empty-catalog error below.
        string raw = File.ReadAllText(path);
        // Case-insensitive names let the catalog use camelCase or PascalCase keys interchangeably.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var file = JsonSerializer.Deserialize<CatalogFile>(raw, options)
                   ?? throw new InvalidDataException(Loc.L("清理目录配置是空的。"));
        return new CleanCatalog
        {
            BrowserLeafNames = file.BrowserLeafNames ?? [],
            BrowserProfileRoots = (file.BrowserProfileRoots ?? []).Select(root => new BrowserRoot
            {
                Title = root.TitleKey, Process = root.Process, Path = ExpandVariables(root.Path, environment)
            }).ToList(),
            ProcessGates = file.ProcessGates ?? [],
            SmartClean = (file.SmartClean ?? []).Select(target => new CleanTarget
            {
                Id = target.Id, Title = target.TitleKey, Paths = Expand(target.Paths, environment),
                RecursiveContents = target.RecursiveContents, MinAgeHours = target.MinAgeHours,
                RequiresAdmin = target.RequiresAdmin, Process = target.Process,
                DefaultSelected = target.DefaultSelected
            }).ToList(),
            AppCaches = (file.AppCaches ?? []).Select(target => new CleanTarget
            {
                Id = target.Id, Title = target.TitleKey, Paths = Expand(target.Paths, environment),
                RecursiveContents = target.RecursiveContents, MinAgeHours = target.MinAgeHours,
                RequiresAdmin = target.RequiresAdmin, Process = target.Process,
                DefaultSelected = target.DefaultSelected
            }).ToList(),
            WorkCaches = (file.WorkCaches ?? []).Select(target => new CleanTarget
            {
                Id = target.Id, Title = target.TitleKey, Paths = Expand(target.Paths, environment),
                RecursiveContents = target.RecursiveContents, MinAgeHours = target.MinAgeHours,
                RequiresAdmin = target.RequiresAdmin, Process = target.Process,
                DefaultSelected = target.DefaultSelected
            }).ToList(),
            ProjectArtifactNames = file.ProjectArtifactNames ?? [],
            AmbiguousArtifactNames = file.AmbiguousArtifactNames ?? [],
            ProjectMarkers = file.ProjectMarkers ?? [],
            ProjectMarkerGlobs = file.ProjectMarkerGlobs ?? [],
            ProjectSearchRoots = Expand(file.ProjectSearchRoots, environment),
            Simulators = (file.Simulators ?? []).Select(target => new CleanTarget
            {
                Id = target.Id, Title = target.TitleKey, Paths = Expand(target.Paths, environment),
                RecursiveContents = target.RecursiveContents, MinAgeHours = target.MinAgeHours,
                RequiresAdmin = target.RequiresAdmin, Process = target.Process,
                DefaultSelected = target.DefaultSelected
            }).ToList(),
            MediaRoots = Expand(file.MediaRoots, environment),
            MusicExtensions = file.MusicExtensions ?? [],
            VideoExtensions = file.VideoExtensions ?? [],
            MusicMinBytes = file.MusicMinBytes,
            VideoMinBytes = file.VideoMinBytes,
            LogNamePattern = string.IsNullOrWhiteSpace(file.LogNamePattern)
                ? DefaultLogNamePattern
                : file.LogNamePattern,
            GamePlatforms = (file.GamePlatforms ?? []).Select(platform => new GamePlatform
            {
                Id = platform.Id, Title = platform.TitleKey, Process = platform.Process,
                InstallHints = Expand(platform.InstallHints, environment),
                RegistryHive = platform.RegistryHive, RegistryKey = platform.RegistryKey,
                RegistryValue = platform.RegistryValue,
                CacheLeaves = Expand(platform.CacheLeaves, environment),
                GameRoots = Expand(platform.GameRoots, environment)
            }).ToList()
        };
    }

    public static Dictionary<string, string?> SystemEnvironment()
    {
        var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Later keys overwrite earlier ones, so names that differ only in case collapse into
            // one entry.
            dict[(string)entry.Key] = entry.Value as string;
        }

        return dict;
    }

    /// <summary>Expands %VAR% placeholders that have an entry in <paramref name="environment"/>. Unknown names stay as-is.</summary>
    public static string ExpandVariables(string text, IReadOnlyDictionary<string, string?> environment) =>
        Regex.Replace(text, @"%([^%]+)%", match =>
        {
            string name = match.Groups[1].Value;
            // A variable that exists but is empty is left as its placeholder, so a path never
            // collapses to a bare "\sub" drive-root form.
            return environment.TryGetValue(name, out string? value) && !string.IsNullOrEmpty(value)
                ? value
                : match.Value;
        });

    private static List<string> Expand(IEnumerable<string>? values,
        IReadOnlyDictionary<string, string?> environment) =>
        values?.Select(value => ExpandVariables(value, environment)).ToList() ?? [];

    /// <summary>True when a process gate rule's process is running and the path contains any of its keywords.</summary>
    public bool IsBlocked(string path, ScanContext context)
    {
        foreach (ProcessGateRule rule in ProcessGates)
        {
            // The path is checked first so process lookups run only for rules whose keywords
            // actually appear.
            bool pathMatches = rule.PathContains.Any(bit =>
                path.Contains(bit, StringComparison.OrdinalIgnoreCase));
            // Any one matching rule blocks; rules with no keywords never block.
            if (pathMatches && context.ProcessIsRunning(rule.Process)) return true;
        }

        return false;
    }

    // Everything below is the only JSON surface.
    private sealed class CatalogFile
    {
        public List<string>? BrowserLeafNames { get; set; }
        public List<BrowserRoot>? BrowserProfileRoots { get; set; }
        public List<ProcessGateRule>? ProcessGates { get; set; }
        public List<CleanTarget>? SmartClean { get; set; }
        public List<CleanTarget>? AppCaches { get; set; }
        public List<CleanTarget>? WorkCaches { get; set; }
        public List<string>? ProjectArtifactNames { get; set; }
        public List<string>? AmbiguousArtifactNames { get; set; }
        public List<string>? ProjectMarkers { get; set; }
        public List<string>? ProjectMarkerGlobs { get; set; }
        public List<string>? ProjectSearchRoots { get; set; }
        public List<CleanTarget>? Simulators { get; set; }
        public List<string>? MediaRoots { get; set; }
        public List<string>? MusicExtensions { get; set; }
        public List<string>? VideoExtensions { get; set; }
        /// <summary>
        /// An absent key keeps the catalog's own default, 8 MiB for music and 50 MiB for video.
        /// </summary>
        public long MusicMinBytes { get; set; } = 8388608L;
        public long VideoMinBytes { get; set; } = 52428800L;
        public string? LogNamePattern { get; set; }
        public List<GamePlatform>? GamePlatforms { get; set; }
    }
}
