/*
 * Immutable records for one folder listing: child items, total bytes, omitted count.
 */
namespace RalvoLin.Engine;

public sealed record SpaceItem(string Path, string Name, long Bytes, bool IsDirectory, int ItemCount, bool Synthetic);

public sealed record SpaceListing(string Path, IReadOnlyList<SpaceItem> Items, long TotalBytes, int Omitted);
