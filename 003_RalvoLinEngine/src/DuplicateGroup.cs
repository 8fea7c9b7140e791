using System;
using System.Collections.Generic;
using System.Linq;

namespace RalvoLin.Engine;

/// <summary>
/// Files that hold identical bytes.
/// </summary>
public sealed class DuplicateGroup
{
    /// <summary>
    /// Ranking happens once at construction, so Files[0] is always the keeper.
    /// </summary>
    public DuplicateGroup(string id, long size, IEnumerable<LargeFileItem> files)
    {
        Id = id;
        Size = size;
        Files = Rank(files);
        Name = CommonName(Files);
    }

    public string Id { get; }
    public long Size { get; }
    public IReadOnlyList<LargeFileItem> Files { get; }
    public string Name { get; }
    /// <summary>
    /// A group built from an empty list reports Other rather than throwing.
    /// </summary>
    public LargeFileKind Kind => Files.Count > 0 ? Files[0].Kind : LargeFileKind.Other;

    /// <summary>The copy the grouping recommends: most recently used, then shallowest.</summary>
    public LargeFileItem Keeper => Files[0];

    /// <summary>Bytes a cleanup of this group returns - every copy but one.</summary>
    public long WastedBytes => Size * Math.Max(0, Files.Count - 1);

    /// <summary>
    /// The group without the given copies, or <c>null</c> if that leaves nothing to keep apart.
    /// A file is a duplicate of what remains, so removing a file never leaves the rest mislabelled.
    /// </summary>
    public DuplicateGroup? Removing(ISet<string> paths)
    {
        List<LargeFileItem> remaining = Files.Where(file => !paths.Contains(file.Path)).ToList();
        // Fewer than two remaining copies means nothing is duplicated any more, so no group is
        // returned.
        return remaining.Count < 2 ? null : new DuplicateGroup(Id, Size, remaining);
    }

    /// <summary>
    /// Most recently used first, then the shallowest path. Staleness is what separates a duplicate
    /// worth deleting from one somebody still opens.
    /// </summary>
    private static List<LargeFileItem> Rank(IEnumerable<LargeFileItem> files)
        => files
            .OrderByDescending(file => file.LastUsed)
            .ThenBy(file => file.Path.Count(character => character == '\\'))
            .ThenBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The file name most of the copies share, so a label can name them at all.</summary>
    private static string CommonName(IReadOnlyList<LargeFileItem> files)
    {
        // Name counts are case-insensitive, so "A.txt" and "a.TXT" count together.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (LargeFileItem file in files)
            counts[file.Name] = counts.GetValueOrDefault(file.Name) + 1;
        int best = counts.Count == 0 ? 0 : counts.Values.Max();
        // On a tie the name of the highest-ranked file wins because ranking order is kept; an
        // empty group gets "".
        return files.FirstOrDefault(file => counts[file.Name] == best)?.Name ?? "";
    }
}

/// <summary>Progress for the UI's "reading..." line.</summary>
public sealed record DuplicateProgress(
    DuplicatePhase Phase, string Path, long ComparedBytes, long TotalBytes, long WastedBytes);

/// <summary>Sizes are grouped first, then the candidates are read and compared.</summary>
public enum DuplicatePhase
{
    Grouping,
    Comparing,
}
