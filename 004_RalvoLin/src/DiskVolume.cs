/*
 * Immutable value record for a volume: path, name, capacity and used amount.
 */
namespace RalvoLin;

internal sealed record DiskVolume(string Path, string Name, long Capacity, long Used);
