namespace RalvoLin.Engine;

/// <summary>One row of the large files pane: a file and what makes it worth deleting.</summary>
public sealed record LargeFileItem(string Path, long Bytes, DateTime LastUsed, LargeFileKind Kind)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    /// <summary>
    /// 1,073,741,824 bytes is 1 GiB; smaller files, such as a 500 MB file, fall in Large.
    /// </summary>
    public LargeFileSizeBand SizeBand => Bytes >= 1_073_741_824L ? LargeFileSizeBand.Huge : LargeFileSizeBand.Large;
    public LargeFileAgeBand AgeBand(DateTime now)
    {
        // Fractional days. For example, 29.9 days is Recent-or-week, not OverMonth, and a future
        // LastUsed gives a negative value, so Recent.
        double days = (now - LastUsed).TotalDays;
        return days >= 365 ? LargeFileAgeBand.OverYear
             : days >= 30 ? LargeFileAgeBand.OverMonth
             : days >= 7 ? LargeFileAgeBand.OverWeek
             : LargeFileAgeBand.Recent;
    }
}
