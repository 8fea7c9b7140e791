namespace RalvoLin.Engine;

/// <summary>
/// Cleanup of work leftovers: developer caches, project dependencies, simulators, logs and media.
/// </summary>
public sealed class WorkCleanupEngine
{
    /// <summary>Every ready fixed drive, as "C:\".</summary>
    public static IEnumerable<string> FixedDriveRoots() =>
        DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .Select(drive => drive.RootDirectory.FullName);
}
