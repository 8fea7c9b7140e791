/*
 * Enumerations that group large files by size band, age band and content kind.
 */
namespace RalvoLin.Engine;

public enum LargeFileSizeBand
{
    Huge,
    Large,
}

public enum LargeFileAgeBand
{
    OverYear,
    OverMonth,
    OverWeek,
    Recent,
}

public enum LargeFileKind
{
    Archive,
    Image,
    Movie,
    Music,
    Document,
    Other,
}
