/*
 * Lists installed programs from the registry Uninstall keys and from packaged Store apps queried
 * through PowerShell, then removes one program and the files it left behind. The three async
 * wrappers only move the synchronous private methods onto the thread pool. Callers use them in
 * order: DiscoverAsync yields InstalledApp records, PreviewAsync turns one record into an
 * UninstallPlan whose leftover entries carry Selected flags the caller may change, and RunAsync
 * takes that plan. RunAsync starts the uninstaller, waits for the registry entry to disappear, and
 * only then recycles the selected entries. MeasureInstall stores its result on the app, so Preview
 * and later callers share one measurement.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalvoLin.Engine;

/// <summary>
/// Holds no instance state: every helper is static, and all data travels through InstalledApp,
/// UninstallPlan and UninstallOutcome.
/// </summary>
public sealed class UninstallEngine
{
    /// <summary>
    /// Passing the token to Task.Run only stops the work from starting once cancellation has been
    /// requested; after that, Discover checks the token just once, after the registry reads.
    /// </summary>
    public Task<List<InstalledApp>> DiscoverAsync(CancellationToken cancellationToken) =>
        Task.Run(() => Discover(cancellationToken), cancellationToken);

    public Task<UninstallPlan> PreviewAsync(InstalledApp app, ScanContext context, CancellationToken cancellationToken) =>
        Task.Run(() => Preview(app, context, cancellationToken), cancellationToken);

    /// <summary>
    /// Cancellation can stop the waiting and the leftover cleanup, but it cannot undo an
    /// uninstaller that has already been started.
    /// </summary>
    public Task<UninstallOutcome> RunAsync(
        UninstallPlan plan,
        ScanContext context,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken) =>
        Task.Run(() => Run(plan, context, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Prefers the registry estimate, then a cached measurement, and only then walks the folder. A
    /// zero walk result is not cached, so the next call walks the folder again. Store apps, empty
    /// or missing locations and protected folders give 0 without any walk.
    /// </summary>
    public static long MeasureInstall(InstalledApp app, CancellationToken cancellationToken)
    {
        if (app.EstimatedBytes > 0)
            return app.EstimatedBytes;
        if (app.MeasuredBytes > 0)
            return app.MeasuredBytes;
        if (app.InstallLocation.Length == 0 || app.IsStore || !Directory.Exists(app.InstallLocation) ||
            Protection.IsProtected(app.InstallLocation))
            return 0;
        return app.MeasuredBytes = ParallelWalker.Measure(app.InstallLocation, null, cancellationToken);
    }

    /// <summary>
    /// The read order sets which duplicate survives: native HKLM, then the 32-bit WOW6432Node view,
    /// then HKCU, then packaged apps.
    /// </summary>
    private static List<InstalledApp> Discover(CancellationToken cancellationToken)
    {
        var apps = new List<InstalledApp>();
        ReadUninstall(Registry.LocalMachine, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", apps);
        ReadUninstall(Registry.LocalMachine, "HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", apps);
        ReadUninstall(Registry.CurrentUser, "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", apps);
        cancellationToken.ThrowIfCancellationRequested();
        apps.AddRange(DiscoverMsix());
        // Records are grouped by PackageFullName when it exists, otherwise by display name,
        // ignoring case; First keeps the earliest read. Two different programs that share a
        // display name therefore collapse into one entry.
        return apps
            .GroupBy(app => app.PackageFullName.Length > 0 ? app.PackageFullName : app.Name,
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Appends visible, removable programs found under one Uninstall path. Entries are skipped when
    /// they have no display name, when SystemComponent or NoRemove is 1, when they carry any
    /// ReleaseType or ParentKeyName, when the name contains "Security Update", or when they have
    /// neither uninstall command.
    /// </summary>
    private static void ReadUninstall(RegistryKey hive, string hiveName, string path, List<InstalledApp> apps)
    {
        // The try wraps the whole loop, so a SecurityException ends the reading of this path.
        // Entries already appended stay in the list.
        try
        {
            using var root = hive.OpenSubKey(path);
            if (root is null)
                return;
            foreach (var subName in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(subName);
                if (key is null)
                    continue;
                var name = key.GetValue("DisplayName") as string;
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (key.GetValue("SystemComponent") is int systemComponent && systemComponent == 1)
                    continue;
                if (key.GetValue("ReleaseType") is string)
                    continue;
                if (key.GetValue("ParentKeyName") is string)
                    continue;
                if (name.Contains("Security Update", StringComparison.OrdinalIgnoreCase))
                    continue;
                var uninstall = (key.GetValue("UninstallString") as string ?? "").Trim();
                var quiet = (key.GetValue("QuietUninstallString") as string ?? "").Trim();
                if (uninstall.Length == 0 && quiet.Length == 0)
                    continue;
                if (key.GetValue("NoRemove") is int noRemove && noRemove == 1)
                    continue;
                // Surrounding quotes are trimmed, because Directory.Exists and the path
                // comparisons used later would not match a quoted path.
                var location = (key.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                // EstimatedSize is stored in kilobytes. The cast to long comes before the
                // multiplication, so 2048 becomes 2,097,152 bytes and a large value cannot
                // overflow int.
                var estimated = key.GetValue("EstimatedSize") is int kilobytes
                    ? (long)kilobytes * 1024
                    : 0L;
                apps.Add(new InstalledApp
                {
                    Name = name.Trim(),
                    Publisher = (key.GetValue("Publisher") as string ?? "").Trim(),
                    Uninstall = uninstall,
                    QuietUninstall = quiet,
                    InstallLocation = location,
                    EstimatedBytes = estimated,
                    IconPath = ResolveIcon(key.GetValue("DisplayIcon") as string, location, uninstall),
                    RegistryHive = hiveName,
                    RegistrySubKey = $"{path}\\{subName}"
                });
            }
        }
        catch (System.Security.SecurityException)
        {
        }
    }

    private static string ResolveIcon(string? displayIcon, string installLocation, string uninstall)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(displayIcon))
            {
                var icon = Environment.ExpandEnvironmentVariables(displayIcon.Trim()).Trim('"');
                var comma = icon.LastIndexOf(',');
                // The suffix is cut only when the text after the last comma parses as an integer.
                // "C:\A\app.exe,-101" becomes "C:\A\app.exe", while a comma inside a folder name
                // followed by letters is left intact.
                if (comma > 0 && int.TryParse(icon[(comma + 1)..].Trim(), out _))
                    icon = icon[..comma].Trim().Trim('"');
                if (File.Exists(icon))
                    return icon;
            }
            if (installLocation.Length > 0 && Directory.Exists(installLocation))
            {
                // Only the folder's top level is searched, and "first" means first in the order
                // the file system returns.
                var executable = Directory.EnumerateFiles(installLocation, "*.exe")
                    .FirstOrDefault(file => !NotTheProgram.IsMatch(Path.GetFileName(file)));
                if (executable is not null)
                    return executable;
            }
            if (uninstall.Length > 0 && !uninstall.StartsWith("steam://", StringComparison.OrdinalIgnoreCase) &&
                !uninstall.StartsWith("MsiExec", StringComparison.OrdinalIgnoreCase))
            {
                var (program, _) = Split(uninstall);
                if (File.Exists(program))
                    return program;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              ArgumentException or NotSupportedException)
        {
        }
        return "";
    }

    /// <summary>
    /// The script maps each package family name to its Start menu display name, taken from the part
    /// of AppID before '!'. It keeps only packages that are not frameworks, not system-signed, not
    /// marked NonRemovable, and that have a Start entry. Each kept package yields Name,
    /// PackageFullName and InstallLocation as compact JSON. UTF-8 is set on both ends so non-ASCII
    /// names arrive intact.
    /// </summary>
    private static IEnumerable<InstalledApp> DiscoverMsix()
    {
        var script = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $names=@{}; " +
                     "Get-StartApps | ForEach-Object { if ($_.AppID -match '^(.+?)!') { $names[$matches[1]]=$_.Name } }; " +
                     "Get-AppxPackage | Where-Object { -not $_.IsFramework -and $_.SignatureKind -ne 'System' " +
                     "-and $_.NonRemovable -ne $true -and $names.ContainsKey($_.PackageFamilyName) } | ForEach-Object { " +
                     "[pscustomobject]@{ Name=$names[$_.PackageFamilyName]; PackageFullName=$_.PackageFullName; InstallLocation=$_.InstallLocation } " +
                     "} | ConvertTo-Json -Compress";
        try
        {
            // The script uses only single quotes, so wrapping it in double quotes keeps it a
            // single -Command argument.
            using var process = Process.Start(new ProcessStartInfo("powershell", $"-NoProfile -NonInteractive -Command \"{script}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            });
            if (process is null)
                return Array.Empty<InstalledApp>();
            // Reading both pipes starts before the wait so a full pipe cannot stall PowerShell
            // until the timeout expires.
            var reading = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // After 25 seconds PowerShell is stopped and Store apps are left out entirely instead
            // of being partly listed.
            if (!process.WaitForExit(25_000))
            {
                process.Kill(entireProcessTree: true);
                return Array.Empty<InstalledApp>();
            }
            // The output task is awaited only after the exit, so the whole JSON text is complete
            // before parsing.
            var output = reading.GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(output))
                return Array.Empty<InstalledApp>();
            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            // ConvertTo-Json writes a bare object instead of a one-element array when exactly one
            // package passes the filter, so that case is wrapped in a list here.
            if (root.ValueKind == JsonValueKind.Object)
                return [ReadPackage(root)];
            // Array elements without a display name are dropped; any other JSON kind gives an
            // empty list.
            return root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray().Select(ReadPackage).Where(app => app.Name.Length > 0).ToList()
                : [];
        }
        catch (Exception exception) when (exception is InvalidOperationException or
                                              System.ComponentModel.Win32Exception or JsonException)
        {
            // A failed start or malformed JSON gives no packaged apps; Discover still returns the
            // registry entries.
            return Array.Empty<InstalledApp>();
        }
    }

    /// <summary>
    /// Read gives "" for a missing property or a JSON null. A non-string value makes GetString
    /// throw InvalidOperationException, which the catch in DiscoverMsix turns into an empty result.
    /// </summary>
    private static InstalledApp ReadPackage(JsonElement element)
    {
        string Read(string name) => element.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
        var location = Read("InstallLocation");
        return new InstalledApp
        {
            Name = Read("Name"),
            PackageFullName = Read("PackageFullName"),
            InstallLocation = location,
            IconPath = PackageLogo(location)
        };
    }

    /// <summary>
    /// Picks a logo from the package's Assets folder by preference: a targetsize-48 file without
    /// "altform" in its name, then any file without "altform", then any Square44x44Logo file, and
    /// "" when none exists or access fails.
    /// </summary>
    private static string PackageLogo(string location)
    {
        try
        {
            var assets = Path.Combine(location, "Assets");
            if (location.Length == 0 || !Directory.Exists(assets))
                return "";
            var logos = Directory.EnumerateFiles(assets, "Square44x44Logo*.png").ToList();
            return logos.FirstOrDefault(file => file.Contains("targetsize-48", StringComparison.OrdinalIgnoreCase) &&
                                              !file.Contains("altform", StringComparison.OrdinalIgnoreCase))
                   ?? logos.FirstOrDefault(file => !file.Contains("altform", StringComparison.OrdinalIgnoreCase))
                   ?? logos.FirstOrDefault()
                   ?? "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "";
        }
    }

    /// <summary>
    /// Matches anywhere in the file name, ignoring case, so "MyUpdater.exe" and "setup64.exe" are
    /// both passed over when choosing an icon executable.
    /// </summary>
    private static readonly Regex NotTheProgram = new("unins|setup|update|crash|helper|install|redist|vcredist|dotnet",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Long-term data belongs to people, not to a program that happens to look familiar.
    private static readonly HashSet<string> LocalHistoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "wechat", "微信", "qq", "wecom", "企业微信", "dingtalk", "钉钉", "feishu", "飞书", "lark",
        "telegram", "telegram desktop", "whatsapp", "signal", "line", "slack", "evernote", "印象笔记",
        "obsidian", "thunderbird", "outlook", "onenote", "notion", "joplin", "logseq", "discord", "skype", "teams"
    };

    /// <summary>
    /// Matches the trimmed name exactly, or lets a list entry of at least four characters match as
    /// a prefix of the name, so a name with a version suffix still counts. Length counts UTF-16
    /// characters, so the two-character entries match only exact names.
    /// </summary>
    public static bool KeepsDataByDefault(InstalledApp app) =>
        LocalHistoryNames.Contains(app.Name.Trim()) ||
        LocalHistoryNames.Any(name => name.Length >= 4 && app.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds the leftover list by scanning fixed user and machine folders for items whose names
    /// contain one of the app's tokens. Steam games return before the scan with only the install
    /// size. An app with no usable token returns a plan with no leftovers.
    /// </summary>
    private static UninstallPlan Preview(InstalledApp app, ScanContext context, CancellationToken cancellationToken)
    {
        var keepsData = KeepsDataByDefault(app);
        var plan = new UninstallPlan { App = app, AppBytes = MeasureInstall(app, cancellationToken), KeepsData = keepsData };
        if (app.IsStore)
            plan.Notes.Add(Loc.L("这是 Microsoft Store 应用，将通过系统卸载。"));
        if (app.IsSteam)
        {
            plan.Notes.Add(Loc.L("这是 Steam 游戏，将请求 Steam 卸载，游戏的存档和残留文件不会改动。"));
            return plan;
        }

        var tokens = Tokens(app);
        if (tokens.Count == 0)
            return plan;
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var userStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        var commonStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
        // The flag marks roots holding data the user made: roaming AppData, Documents and Saved
        // Games. Matches there go to Personal; matches in the other roots go to Automatic unless
        // the app keeps its data.
        var roots = new (string Root, bool User)[]
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), true),
            (documents, true),
            (Path.Combine(profile, "Saved Games"), true),
            (local, false),
            (Path.Combine(local, "Programs"), false),
            (Path.Combine(profile, "AppData", "LocalLow"), false),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), false),
            (userStart, false),
            (commonStart, false)
        };
        // Shared across roots so that one path reached from two roots is added once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (root, user) in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(root))
                continue;
            foreach (var item in NativeFind.Enumerate(root))
            {
                // Junctions and symbolic links are never followed or offered for removal.
                if (item.IsReparse)
                    continue;
                // Both sides are compared as letters and digits only, ignoring case. "My-App_Data"
                // strips to "MyAppData", which contains the token "MyApp".
                var stripped = Strip(Path.GetFileNameWithoutExtension(item.Name));
                if (!tokens.Any(token => stripped.Contains(token, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var path = Path.Combine(root, item.Name);
                if (!seen.Add(path) || Protection.IsProtected(path) || context.Whitelist.Blocks(path))
                    continue;
                if (path.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Items inside the install folder are skipped; the uninstaller handles them, and
                // Run deals with whatever survives it.
                if (app.InstallLocation.Length > 0 && Protection.IsUnder(path, app.InstallLocation))
                    continue;
                // Items that contain the install folder are skipped as well. An install under
                // LocalAppData\Programs thus can never put the whole Programs folder into the
                // plan.
                if (app.InstallLocation.Length > 0 && Protection.IsUnder(app.InstallLocation, path))
                    continue;
                // Outside the two Start menu roots only folders qualify. Loose files are accepted
                // only as Start menu shortcuts.
                if (!item.IsDirectory && !root.StartsWith(commonStart, StringComparison.OrdinalIgnoreCase) &&
                    !root.StartsWith(userStart, StringComparison.OrdinalIgnoreCase))
                    continue;
                var bytes = item.IsDirectory ? ParallelWalker.Measure(path, null, cancellationToken) : item.Size;
                var entry = new ScanEntry
                {
                    Path = path,
                    Bytes = bytes,
                    IsDirectory = item.IsDirectory,
                    Detail = app.Name
                };
                // Personal entries start selected only when the app does not keep its data, the
                // root is not Documents or Saved Games, and the size is below LargeDataBytes. A 20
                // MB folder in roaming AppData starts selected; a 600 MB one does not. An app that
                // keeps data sends every match here, all unselected.
                if (user || keepsData)
                {
                    var personal = root.Equals(documents, StringComparison.OrdinalIgnoreCase) ||
                                   root.EndsWith("Saved Games", StringComparison.OrdinalIgnoreCase);
                    entry.Selected = !keepsData && !personal && bytes < LargeDataBytes;
                    plan.Personal.Add(entry);
                }
                else
                {
                    entry.Selected = true;
                    plan.Automatic.Add(entry);
                }
            }
        }
        // Both lists are sorted largest first, so the biggest leftovers lead each list.
        plan.Automatic.Sort((left, right) => right.Bytes.CompareTo(left.Bytes));
        plan.Personal.Sort((left, right) => right.Bytes.CompareTo(left.Bytes));
        return plan;
    }

    /// <summary>
    /// Keeps only letters and digits, so "Foo Bar 2.0" becomes "FooBar20".
    /// </summary>
    private static string Strip(string name) => new(name.Where(char.IsLetterOrDigit).ToArray());

    // Program data and caches are safe to recommend, but user data stays an explicit choice.
    public const long LargeDataBytes = 500L * 1024 * 1024;

    // Folder names too common to stand for one product. One-letter publisher
    // names or version fragments must never enlarge a removal plan.
    private static readonly HashSet<string> GenericFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "app", "apps", "program", "programs", "program files", "application", "current",
        "install", "installer", "software", "windows", "system32"
    };

    /// <summary>
    /// Collects up to two tokens, one from the display name and one from the last segment of the
    /// install folder; Store apps use only the name. Each token is stripped and cut to 24
    /// characters. It is kept only if it has at least four characters, is not a generic folder name
    /// and is new. A folder "C:\Apps\FB\" gives "FB", which is dropped as too short.
    /// </summary>
    private static List<string> Tokens(InstalledApp app)
    {
        var tokens = new List<string>();
        void Add(string value)
        {
            var stripped = Strip(value);
            if (stripped.Length > 24)
                stripped = stripped[..24];
            if (stripped.Length >= 4 && !GenericFolders.Contains(stripped) &&
                !tokens.Contains(stripped, StringComparer.OrdinalIgnoreCase))
                tokens.Add(stripped);
        }
        Add(app.Name);
        if (app.InstallLocation.Length > 0 && !app.IsStore)
            Add(Path.GetFileName(app.InstallLocation.TrimEnd('\\', '/')));
        return tokens;
    }

    /// <summary>
    /// The order matters: leftovers are touched only after the uninstaller has run and its registry
    /// entry is gone. A failed start ends the run with nothing recycled. A Steam request returns at
    /// once as Requested, and an entry that does not disappear leaves every file in place.
    /// </summary>
    private static UninstallOutcome Run(
        UninstallPlan plan,
        ScanContext context,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ExecutionGate.Require();
        var app = plan.App;
        var outcome = new UninstallOutcome();
        progress?.Report(new ScanProgress(app.Name, null, 0, Loc.L("卸载"), app.Name));
        if (!RunUninstaller(app, outcome, cancellationToken))
            return outcome;
        if (app.IsSteam)
        {
            outcome.Requested = true;
            outcome.Notes.Add(Loc.L("已请求 Steam 卸载，请在 Steam 弹出的窗口中确认。"));
            return outcome;
        }
        if (!WaitUntilGone(app, cancellationToken))
        {
            outcome.Notes.Add(Loc.L("没有检测到卸载完成，可能在卸载窗口中取消了。残留文件没有改动。"));
            return outcome;
        }
        outcome.Uninstalled = true;
        outcome.Removed++;
        outcome.FreedBytes += plan.AppBytes;
        // The Selected flags are read here, so changes the caller made to the preview take effect.
        var selected = plan.Automatic.Concat(plan.Personal).Where(entry => entry.Selected).ToList();
        // If the install folder survives the uninstaller, it is added unless it is protected or
        // already selected. What survives was not freed by the uninstaller, so it counts only once
        // it is recycled.
        if (app.InstallLocation.Length > 0 && !app.IsStore && Directory.Exists(app.InstallLocation) &&
            !Protection.IsProtected(app.InstallLocation) &&
            !selected.Any(entry => entry.Path.Equals(app.InstallLocation, StringComparison.OrdinalIgnoreCase)))
        {
            var left = ParallelWalker.Measure(app.InstallLocation, null, cancellationToken);
            // For example, with AppBytes at 300 MB and 120 MB left behind, the freed total drops
            // to 180 MB. Recycle then adds back what it actually removes. Min stops the
            // subtraction from going past what was counted, for instance when a 50 MB registry
            // estimate faces 80 MB left behind.
            outcome.FreedBytes -= Math.Min(left, plan.AppBytes);
            selected.Add(new ScanEntry
            {
                Path = app.InstallLocation,
                Bytes = left,
                IsDirectory = true,
                Detail = Loc.L("安装目录还在")
            });
        }
        // The recycle totals are merged into the outcome, so Removed counts the program itself
        // plus each recycled item.
        var cleanup = Remover.Recycle(selected, context, progress, cancellationToken);
        outcome.Removed += cleanup.Deleted;
        outcome.Failed += cleanup.Failed;
        outcome.FreedBytes += cleanup.FreedBytes;
        outcome.Failures.AddRange(cleanup.Failures);
        return outcome;
    }

    /// <summary>
    /// Returns whether the uninstall was started, or completed for Store apps. A non-Store exit
    /// code is ignored, because WaitUntilGone judges success from the registry. Failures add a
    /// count, a name and a note.
    /// </summary>
    private static bool RunUninstaller(InstalledApp app, UninstallOutcome outcome, CancellationToken cancellationToken)
    {
        try
        {
            if (app.IsStore)
            {
                // Single quotes are removed from the package name so it cannot end the quoted
                // argument early. The wait has no timeout and does not watch the token.
                using var process = Process.Start(new ProcessStartInfo("powershell",
                    $"-NoProfile -NonInteractive -Command \"Remove-AppxPackage -Package '{app.PackageFullName.Replace("'", "")}'\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                process?.WaitForExit();
                // A process that could not be started (null) is treated as success.
                if (process is not null && process.ExitCode != 0)
                {
                    outcome.Failed++;
                    outcome.Failures.Add(app.Name);
                    outcome.Notes.Add(Loc.L("系统没能卸载这个应用。"));
                    return false;
                }
                return true;
            }
            // The quiet command is preferred whenever it is present.
            var command = string.IsNullOrEmpty(app.QuietUninstall) ? app.Uninstall : app.QuietUninstall;
            if (string.IsNullOrEmpty(command))
            {
                outcome.Failed++;
                outcome.Notes.Add(Loc.L("{0} 没有可用的卸载程序。", app.Name));
                return false;
            }
            if (app.IsSteam)
            {
                var match = Regex.Match(command, @"steam://\S+", RegexOptions.IgnoreCase);
                Process.Start(new ProcessStartInfo(match.Value.Trim('"')) { UseShellExecute = true });
                return true;
            }
            var (program, arguments) = Split(command);
            using var uninstaller = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = true });
            // Polls every 500 ms so cancellation is noticed. Cancelling stops the wait only; the
            // uninstaller that was started keeps running.
            while (uninstaller is not null && !uninstaller.HasExited)
            {
                cancellationToken.ThrowIfCancellationRequested();
                uninstaller.WaitForExit(500);
            }
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            outcome.Failed++;
            outcome.Failures.Add(app.Name);
            outcome.Notes.Add(Loc.L("没能启动这个应用的卸载程序。"));
            return false;
        }
    }

    /// <summary>
    /// Polls the registry entry up to 40 times, 500 ms apart (about 20 seconds), then checks once
    /// more. Store apps and entries without a subkey count as gone at once.
    /// </summary>
    private static bool WaitUntilGone(InstalledApp app, CancellationToken cancellationToken)
    {
        if (app.IsStore || app.RegistrySubKey.Length == 0)
            return true;
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (!EntryExists(app))
                return true;
            cancellationToken.ThrowIfCancellationRequested();
            Thread.Sleep(500);
        }
        return !EntryExists(app);
    }

    /// <summary>
    /// Maps the stored hive name back to a registry root: any value other than "HKLM" opens HKCU.
    /// </summary>
    private static bool EntryExists(InstalledApp app)
    {
        try
        {
            var hive = app.RegistryHive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
            using var key = hive.OpenSubKey(app.RegistrySubKey);
            return key is not null;
        }
        catch (System.Security.SecurityException)
        {
            // An unreadable key counts as still present, so its leftovers are never recycled.
            return true;
        }
    }

    // A registered command may be one quoted path or a program followed by
    // arguments. Preserve the original executable path so spaces can be quoted.
    public static (string Program, string Arguments) Split(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            if (end > 1)
                return (command.Substring(1, end - 1), command[(end + 1)..].Trim());
        }
        // An unquoted path may hold spaces, so the split is at the first space after ".exe", or at
        // the first space when there is none: "u.exe /S /x" gives ("u.exe", "/S /x").
        var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Without ".exe", Math.Max turns the -1 into 0, so the search starts at the beginning. A
        // command with no space is returned whole, with empty arguments.
        var space = command.IndexOf(' ', Math.Max(exe, 0));
        return space < 0 ? (command, "") : (command[..space], command[(space + 1)..].Trim());
    }
}
