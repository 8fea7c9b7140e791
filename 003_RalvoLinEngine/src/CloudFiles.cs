using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RalvoLin.Engine;

/// <summary>
/// Detects files that a cloud sync client keeps as online-only placeholders, and the folders those
/// clients manage.
/// </summary>
public static class CloudFiles
{
    /// <summary>
    /// `FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS` (0x400000) means a read will hydrate the file over the
    /// network. `FILE_ATTRIBUTE_RECALL_ON_OPEN` (0x40000) is checked alongside it: on a directory it
    /// tells the cloud client to hydrate children when the folder is opened, which is how whole
    /// trees of placeholders get pulled down just by listing them. `FILE_ATTRIBUTE_OFFLINE` (0x1000)
    /// marks data that is not immediately available locally.
    /// </summary>
    public const FileAttributes OnlineMask = (FileAttributes)0x441000;

    /// <summary>
    /// Any one of the three flags is enough to treat the file as online-only.
    /// </summary>
    public static bool IsOnline(FileAttributes attributes) => (attributes & OnlineMask) != 0;

    private static readonly object Gate = new();
    private static string[] _roots = [];
    /// <summary>
    /// MinValue marks "never loaded" so the first read always runs discovery regardless of the tick
    /// count.
    /// </summary>
    private static long _loadedAt = long.MinValue;

    /// <summary>Well-known profile folders cloud clients use when no kind is registered for them.</summary>
    private static readonly string[] ProfileFolders =
    [
        "Dropbox", "Google Drive", "GoogleDrive", "My Drive", "iCloudDrive", "iCloud Drive",
        "Box", "Box Sync", "MEGA", "MEGAsync", "pCloud Drive", "Nextcloud", "BaiduSyncdisk", "OneDrive"
    ];

    /// <summary>
    /// Every directory currently managed by a cloud sync client for the signed-in user. Discovered
    /// once and cached: the set only changes when one of those clients is installed or signed in to
    /// a new account, both of which are rare enough that a five minute refresh is comfortably fresh
    /// for the lifetime of a single scan or clean.
    /// </summary>
    public static IReadOnlyList<string> Roots
    {
        get
        {
            // Discovery runs under the lock so concurrent callers neither discover twice nor see a
            // half-updated timestamp.
            lock (Gate)
            {
                long now = Environment.TickCount64;
                // 300_000 ms is the five-minute refresh; TickCount64 is monotonic, so clock
                // changes do not affect it.
                if (_loadedAt == long.MinValue || now - _loadedAt > 300_000)
                {
                    _roots = Discover();
                    _loadedAt = now;
                }
                return _roots;
            }
        }
    }

    /// <summary>Whether <paramref name="path"/> lives inside (or is) a cloud-managed folder.</summary>
    public static bool IsInside(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        IReadOnlyList<string> roots = Roots;
        if (roots.Count == 0) return false;

        // The \\?\ prefix is removed because roots are stored as plain full paths.
        string normalised = path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
        foreach (string root in roots)
        {
            // A prefix match alone would make "C:\OneDriveX" count as inside "C:\OneDrive"; the
            // next check requires the match to end at the path's end or at a separator.
            if (normalised.Length < root.Length
                || !normalised.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            if (normalised.Length == root.Length
                || normalised[root.Length] is '\\' or '/') return true;
        }
        return false;
    }

    /// <summary>
    /// Whether deleting <paramref name="path"/> could trigger a download. Combines the cheap
    /// attribute flags with the location check, because an online-only file is not always marked
    /// with the recall flags - and an unhydrated file sitting in a synced folder is still a file.
    /// </summary>
    public static bool IsCloud(string? path)
    {
        // The location check comes first so files in a synced folder are never opened for
        // attributes.
        if (IsInside(path)) return true;
        // Any failure to read attributes, including a null path, reports "not cloud".
        try { return IsOnline(File.GetAttributes(path!)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// Gathers the managed roots from several independent sources, because no single one is complete:
    /// OneDrive's own accounts registry misses a provider that was never signed in, and the sync
    /// root registry misses the legacy OneDrive for Business personal/team folder entries.
    /// </summary>
    private static string[] Discover()
    {
        // Case-insensitive so the same folder reported by several sources with different casing is
        // stored once.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Environment overrides are the highest-signal source: the clients set them to the folder
        // they actually manage for this user.
        foreach (string variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            Add(found, Environment.GetEnvironmentVariable(variable), profile);

        // A coarse profile-folder sweep for providers that have registered no kind anywhere we know
        // to look.
        if (!string.IsNullOrEmpty(profile))
            try
            {
                foreach (string directory in Directory.EnumerateDirectories(profile))
                {
                    string name = Path.GetFileName(directory);
                    // Any profile folder starting with "OneDrive" counts, which covers names that
                    // carry an account suffix.
                    if (name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)
                        || ProfileFolders.Contains(name, StringComparer.OrdinalIgnoreCase))
                        Add(found, directory, profile);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Depth 1 reads the Accounts key itself and then each account subkey directly beneath it.
        ReadValues(Registry.CurrentUser, @"Software\Microsoft\OneDrive\Accounts",
            "UserFolder", found, profile, depth: 1);
        // Both machine-wide and per-user sync root registrations are read.
        foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            ReadSyncRoots(hive, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager", found, profile);

        // Google Drive's default "Stream files" mode mounts its content on its own drive but
        // registers no sync root key, so fixed drives whose label says so are added as roots.
        foreach (DriveInfo drive in StreamDrives())
            found.Add(drive.RootDirectory.FullName.TrimEnd('\\'));
        // A snapshot array is returned, so readers of Roots never see the set change.
        return [.. found];
    }

    /// <summary>
    /// Fixed drives whose volume label Google Drive uses for a stream mount. Matches on the label
    /// rather than assuming a letter, because the letter changes per install.
    /// </summary>
    private static IEnumerable<DriveInfo> StreamDrives()
    {
        // Failure to list drives yields no stream drives rather than failing discovery.
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }

        foreach (DriveInfo drive in drives)
        {
            bool stream;
            try
            {
                // IsReady is checked before VolumeLabel because reading the label of a drive that
                // is not ready throws.
                stream = drive.DriveType == DriveType.Fixed && drive.IsReady
                    && drive.VolumeLabel.Contains("Google Drive", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            if (stream) yield return drive;
        }
    }

    /// <summary>
    /// Reads every string value named <paramref name="valueName"/> under <paramref name="path"/>,
    /// descending into subkeys up to <paramref name="depth"/> levels.
    /// </summary>
    private static void ReadValues(RegistryKey hive, string path, string valueName,
        ISet<string> found, string? profile, int depth)
    {
        try
        {
            using RegistryKey? key = hive.OpenSubKey(path);
            if (key is null) return;
            if (key.GetValue(valueName) is string value) Add(found, value, profile);
            // Recursion stops here at zero, so depth counts subkey levels below path.
            if (depth <= 0) return;
            foreach (string subKey in key.GetSubKeyNames()) // each linked OneDrive account
                ReadValues(hive, path + @"\" + subKey, valueName, found, profile, depth - 1);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { }
    }

    /// <summary>Each registered sync root lists its folders under a nested UserSyncRoots key.</summary>
    private static void ReadSyncRoots(RegistryKey hive, string path, ISet<string> found, string? profile)
    {
        try
        {
            using RegistryKey? key = hive.OpenSubKey(path);
            if (key is null) return;
            // Each subkey is one registered provider; only its UserSyncRoots values hold folder
            // paths.
            foreach (string provider in key.GetSubKeyNames())
            {
                using RegistryKey? roots = key.OpenSubKey(provider + @"\UserSyncRoots");
                if (roots is null) continue;
                foreach (string valueName in roots.GetValueNames())
                    if (roots.GetValue(valueName) is string value) Add(found, value, profile);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { }
    }

    private static void Add(ISet<string> found, string? path, string? profile)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Trailing backslashes are trimmed so "C:\X\" and "C:\X" collapse to one entry and the
            // boundary check in IsInside stays valid.
            string full = Path.GetFullPath(path.Trim()).TrimEnd('\\');
            // A drive root contains nearly everything, so it never names one cloud folder.
            if (full.Length <= 3 || Protection.IsDriveRoot(full)) return;
            // The user's profile folder itself is never treated as a cloud root.
            if (profile is not null && string.Equals(full, profile.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            found.Add(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
    }
}
