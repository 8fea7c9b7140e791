namespace RalvoLin.Engine;

/// <summary>
/// One row a scan offers: a file or folder, its size and how it is shown. Entries start selected;
/// a scan that wants the user to pick sets Selected to false itself.
/// </summary>
public sealed class ScanEntry
{
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
    public bool IsDirectory { get; set; }
    public string? Title { get; set; }
    public string? Detail { get; set; }
    public string? IconPath { get; set; }
    public bool Selected { get; set; } = true;

    /// <summary>Shown but never removed: in use, or waiting on administrator rights.</summary>
    public bool Skipped { get; set; }
    public string? Badge { get; set; }

    /// <summary>For a folder, only files older than this are removed.</summary>
    public TimeSpan? OlderThan { get; set; }

    /// <summary>Removed by the elevated helper, not by this process.</summary>
    public bool Elevated { get; set; }

    /// <summary>A project's dependencies or build output: the project needs them reinstalled.</summary>
    public bool Reinstall { get; set; }

    /// <summary>What removing it cannot undo, or null when nothing.</summary>
    public string? Risk { get; set; }

    /// <summary>A row that is listed for what it is, but never selected or removed.</summary>
    public static ScanEntry Skip(string path, string detail, string badge, long bytes = 0, string? title = null) =>
        new() { Path = path, Detail = detail, Badge = badge, Bytes = bytes, Title = title, Selected = false, Skipped = true };
}

public sealed class ScanGroup
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public List<ScanEntry> Entries { get; } = [];
}

public sealed class ScanReport
{
    public List<ScanGroup> Groups { get; } = [];
    public List<string> Notes { get; } = [];

    /// <summary>What a cleanup of this report would remove: selected entries that are not skipped.</summary>
    public long SelectedBytes =>
        Groups.Sum(group => group.Entries.Where(entry => entry.Selected && !entry.Skipped).Sum(entry => entry.Bytes));

    public ScanGroup AddGroup(string id, string title)
    {
        var group = new ScanGroup { Id = id, Title = title };
        Groups.Add(group);
        return group;
    }

    /// <summary>Keeps the first entry of each path across all groups; paths compare as Windows does.</summary>
    public void DropDuplicatePaths()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in Groups)
            group.Entries.RemoveAll(entry => !seen.Add(entry.Path));
    }
}

/// <summary>
/// One step of a scan or a cleanup. Kind and Detail name the group and the target being scanned;
/// Failed is set once an entry is finished, true when it could not be removed.
/// </summary>
public sealed record ScanProgress(
    string Path, double? Fraction, long Found, string? Kind = null, string? Detail = null, bool? Failed = null);

public sealed class CleanResult
{
    public int Deleted { get; set; }
    public int Failed { get; set; }
    public long FreedBytes { get; set; }
    public List<string> Failures { get; } = [];
}

/// <summary>One item the elevated scan found, or the unprivileged side asks it to remove.</summary>
public sealed class AdminItem
{
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
    public bool IsDirectory { get; set; }
    public double? OlderThanHours { get; set; }
    public string GroupId { get; set; } = "";
    public string GroupTitle { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>What the elevated cleanup did, written back by the helper.</summary>
public sealed class AdminOutcome
{
    public List<string> Done { get; set; } = [];
    public List<string> Failed { get; set; } = [];
    public long FreedBytes { get; set; }
}
