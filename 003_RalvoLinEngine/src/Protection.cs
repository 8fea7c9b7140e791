namespace RalvoLin.Engine;

/// <summary>
/// Paths no cleanup may remove: drive roots, the folders Windows and the user's own files stand
/// in, and the trees that belong to Windows itself.
/// </summary>
public static class Protection
{
    private static readonly Environment.SpecialFolder[] KeyFolders =
    [
        Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic,
        Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
        Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
    ];

    /// <summary>
    /// True for a drive root, for a key folder or a folder that holds one, and for anything inside
    /// System32, SysWOW64 or WinSxS. A path that cannot be read is protected too.
    /// </summary>
    public static bool IsProtected(string path)
    {
        if (IsDriveRoot(path)) return true;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
        if (IsDriveRoot(full)) return true;

        var folders = KeyFolders.Select(Environment.GetFolderPath)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
            .Where(folder => folder.Length > 0 && !IsDriveRoot(folder));
        // A folder that holds a key folder would take it along.
        if (folders.Any(folder => IsUnder(folder, full))) return true;

        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string[] systemTrees =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
            windows.Length > 0 ? Path.Combine(windows, "WinSxS") : "",
        ];
        return systemTrees.Any(tree => tree.Length > 0 && IsUnder(full, tree));
    }

    /// <summary>"C:\", "C:" and "C:/" alike.</summary>
    public static bool IsDriveRoot(string path)
    {
        string trimmed = path.TrimEnd('\\', '/');
        return trimmed.Length == 2 && trimmed[1] == ':' && char.IsAsciiLetter(trimmed[0]);
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> or lies beneath it; case is ignored.</summary>
    public static bool IsUnder(string path, string root)
    {
        string trimmedPath = path.TrimEnd('\\', '/');
        string trimmedRoot = root.TrimEnd('\\', '/');
        if (trimmedRoot.Length == 0 || !trimmedPath.StartsWith(trimmedRoot, StringComparison.OrdinalIgnoreCase))
            return false;
        // The match must end at a separator, so "C:\Temp2" is not under "C:\Temp".
        return trimmedPath.Length == trimmedRoot.Length || trimmedPath[trimmedRoot.Length] is '\\' or '/';
    }
}
