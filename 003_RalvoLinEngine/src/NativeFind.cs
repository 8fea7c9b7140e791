using System.IO.Enumeration;

namespace RalvoLin.Engine;

/// <summary>Sees one entry of a folder while the OS still holds it.</summary>
internal delegate void EntryVisitor(ref FileSystemEntry entry);

/// <summary>
/// The one place a folder is walked with the .NET file API, so every directory
/// listing of this app is done the same way.
/// </summary>
internal static class NativeFind
{
    /// <summary>
    /// Recall-on-open, recall-on-access and offline attributes mark entries whose data is not held
    /// locally.
    /// </summary>
    public const FileAttributes CloudMask = CloudFiles.OnlineMask;

    private static EnumerationOptions Create(FileAttributes skip) => new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = skip,   // links are skipped at the source, not by the caller
        ReturnSpecialDirectories = false,
        // Large buffer: more entries are fetched per call to the OS.
        BufferSize = 64 * 1024,
    };

    // Plain lists every entry; SkipLinks leaves links out.
    private static readonly EnumerationOptions Plain = Create(0);
    /// <summary>
    /// Skipping reparse points here keeps a walk from following a link into another tree or looping
    /// back on itself.
    /// </summary>
    private static readonly EnumerationOptions SkipLinks = Create(FileAttributes.ReparsePoint);

    /// <summary>
    /// Walks every entry directly under a folder, links left out, handing each to
    /// the visitor as the OS returns it.
    /// </summary>
    public static void ForEach(string directory, EntryVisitor visitor) => ForEach(directory, SkipLinks, visitor);

    /// <summary>
    /// Lists a folder, links included, copying each entry's name, attributes and size
    /// out before the enumeration moves on.
    /// </summary>
    public static List<Item> Enumerate(string directory)
    {
        var items = new List<Item>();
        // FileSystemEntry is valid only during the callback, so every value is copied out inside
        // it.
        ForEach(directory, Plain, (ref FileSystemEntry entry) =>
        {
            var attributes = entry.Attributes;
            items.Add(new Item
            {
                Name = entry.FileName.ToString(),
                IsDirectory = entry.IsDirectory,
                IsReparse = (attributes & FileAttributes.ReparsePoint) != 0,
                IsCloud = (attributes & CloudMask) != 0,
                Size = entry.IsDirectory ? 0 : entry.Length,
                LastWriteUtc = entry.LastWriteTimeUtc,
            });
        });
        return items;
    }

    private static void ForEach(string directory, EnumerationOptions options, EntryVisitor visitor)
    {
        // Folders kept by a cloud sync service are left out of every walk.
        if (CloudFiles.IsInside(directory)) return;
        try
        {
            using var walk = new Scanner(directory, visitor, options);
            while (walk.MoveNext()) { }
        }
        catch (IOException)
        {
            // A folder that vanished or turned unreadable mid-walk is skipped whole.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    internal readonly struct Item
    {
        public string Name { get; init; }
        public bool IsDirectory { get; init; }
        public bool IsReparse { get; init; }
        public bool IsCloud { get; init; }
        public long Size { get; init; }
        public DateTimeOffset LastWriteUtc { get; init; }
    }

    /// <summary>
    /// Hands every entry to the visitor and yields nothing itself, so no path string
    /// is built per entry.
    /// </summary>
    private sealed class Scanner(string directory, EntryVisitor visitor, EnumerationOptions options)
        : FileSystemEnumerator<bool>(directory, options)
    {
        /// <summary>
        /// The visitor sees every entry and false keeps the enumerator from producing results, so
        /// nothing is allocated per entry.
        /// </summary>
        protected override bool ShouldIncludeEntry(ref FileSystemEntry entry) { visitor(ref entry); return false; }
        protected override bool TransformEntry(ref FileSystemEntry entry) => false;
        /// <summary>
        /// Returning true keeps a walk going past a single entry's error instead of throwing.
        /// </summary>
        protected override bool ContinueOnError(int error) => true;
    }
}
