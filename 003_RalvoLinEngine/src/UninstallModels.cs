/*
 * Data objects for uninstalling: an installed app, a plan of what removing it would delete, and
 * the outcome afterwards. The plan's selected totals are recomputed from its entry lists on every
 * read, so changing an entry's Selected takes effect at once.
 */
namespace RalvoLin.Engine;

public sealed class InstalledApp
{
    public required string Name { get; init; }
    public long EstimatedBytes { get; init; }
    public long MeasuredBytes { get; set; }

    /// <summary>
    /// Any non-empty PackageFullName marks a packaged app. Source tests that before the uninstall
    /// string, so an app matching both tests is reported as packaged.
    /// </summary>
    public bool IsStore => PackageFullName.Length > 0;
    public bool IsSteam => Uninstall.Contains("steam://", StringComparison.OrdinalIgnoreCase);

    public string Source => IsStore ? "Microsoft Store" : IsSteam ? "Steam" : Loc.L("应用");

    public string Publisher { get; init; } = "";
    public string Uninstall { get; init; } = "";
    public string QuietUninstall { get; init; } = "";
    public string InstallLocation { get; init; } = "";
    public string PackageFullName { get; init; } = "";
    public string IconPath { get; init; } = "";
    public string RegistryHive { get; init; } = "";
    public string RegistrySubKey { get; init; } = "";
}

public sealed class UninstallPlan
{
    public required InstalledApp App { get; init; }
    public long AppBytes { get; init; }
    public bool KeepsData { get; init; }

    public long SelectedBytes =>
        AppBytes
        + Automatic.Where(entry => entry.Selected).Sum(entry => entry.Bytes)
        + Personal.Where(entry => entry.Selected).Sum(entry => entry.Bytes);

    /// <summary>
    /// The count starts at 1 for the app itself, which is always included, just as AppBytes always
    /// is.
    /// </summary>
    public int SelectedCount =>
        1 + Automatic.Count(entry => entry.Selected) + Personal.Count(entry => entry.Selected);

    public List<ScanEntry> Automatic { get; } = new();
    public List<ScanEntry> Personal { get; } = new();
    public List<string> Notes { get; } = new();
}

public sealed class UninstallOutcome
{
    public bool Uninstalled { get; set; }
    public bool Requested { get; set; }
    public int Removed { get; set; }
    public int Failed { get; set; }
    public long FreedBytes { get; set; }

    /// <summary>
    /// Complete needs Uninstalled and zero failures. Requested alone is not enough.
    /// </summary>
    public bool Complete => Uninstalled && Failed == 0;

    public List<string> Notes { get; } = new();
    public List<string> Failures { get; } = new();
}
