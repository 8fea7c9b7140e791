using RalvoLin.Activation;
using RalvoLin.Engine;

namespace RalvoLin;

/// <summary>
/// Application-wide singletons: the activation model and the cleanup catalog.
/// </summary>
public sealed class AppServices
{
    private Microsoft.UI.Dispatching.DispatcherQueue? _queue;

    /// <summary>Raised whenever the activation view model should refresh.</summary>
    public event Action? Changed;

    /// <summary>
    /// Constructed on first access to Current, which also loads the catalog.
    /// </summary>
    public static AppServices Current { get; } = new();

    public ActivationModel Activation { get; } = ActivationModel.Live();

    public CleanCatalog Catalog { get; }

    /// <summary>Latest release description, or null before the check runs / when up to date.</summary>
    public string? UpdateMessage { get; private set; }

    public Uri? UpdateUrl { get; private set; }

    private AppServices()
    {
        // The gate reads IsActive on every call, so it follows later activation changes without
        // being set again.
        ExecutionGate.IsAllowed = () => Activation.IsActive;
        try { Catalog = CleanCatalog.Load(); }
        // A damaged shipped catalog must not take the application down: degrade to an
        // empty catalog. Programming errors and cancellation still propagate.
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Catalog = new CleanCatalog();
        }
    }

    /// <summary>Restores cached activation state, then starts the periodic re-check.</summary>
    public async Task StartAsync()
    {
        // Must run on the UI thread. Off it, the queue is null and the refresh loop never starts.
        _queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        await Activation.StartAsync();
        // Listeners are told once cached state is restored, before any network work starts.
        Changed?.Invoke();
        StartRefreshLoop();
        // Runs last so a slow update check never delays the activation state or the refresh loop.
        await CheckUpdateAsync();
    }

    private void StartRefreshLoop()
    {
        var queue = _queue;
        if (queue is null) return;
        // The timer lives off the UI thread; each tick re-checks activation back on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(ActivationModel.RefreshInterval);
                // The timer is never disposed, so this loop runs for the life of the process.
                while (await timer.WaitForNextTickAsync())
                {
                    // Each tick is posted to the UI thread. A false result from TryEnqueue is
                    // ignored and that tick is skipped.
                    queue.TryEnqueue(async () =>
                    {
                        try { await Activation.RefreshAsync(); NotifyChanged(); }
                        catch (Exception ex) { CrashLog.Write(ex); }
                    });
                }
            }
            catch (Exception ex) { CrashLog.Write(ex); }
        });
    }

    /// <summary>
    /// One unauthenticated check for a newer release.
    /// </summary>
    public async Task CheckUpdateAsync()
    {
        var server = ActivationServer.Resolve();
        // When no server resolves, the check is skipped before any network call is made.
        var device = DeviceIdentity.Current() ?? "windows";
        if (server is null) return;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "VERSION");
            // A missing VERSION file is treated as version 1.0.0.
            var current = File.Exists(path) ? File.ReadAllText(path).Trim() : "1.0.0";
            var release = await new FestClient(server, device).LatestReleaseAsync(current, "windows");
            // A release with no usable download link is not offered.
            if (release.UpdateAvailable && release.DownloadUrl is not null)
            {
                UpdateMessage = Loc.L("发现新版本 {0}", release.LatestVersion);
                UpdateUrl = release.DownloadUrl;
                Changed?.Invoke();
            }
        }
        catch (ServerException) { /* best-effort: never block the user over an update check */ }
    }

    /// <summary>Fires when the user wants to enter an activation code.</summary>
    public static event Action? UnlockRequested;

    /// <summary>
    /// With no subscriber this does nothing.
    /// </summary>
    public static void ShowUnlock() => UnlockRequested?.Invoke();

    /// <summary>
    /// The gate every state-changing operation checks before doing anything.
    /// Returns the refusal message, or null when the operation is allowed.
    /// </summary>
    public static string? ActivationPrompt()
    {
        // Returning the prompt also raises UnlockRequested, so calling this has a visible side
        // effect.
        if (ExecutionGate.IsAllowed()) return null;
        ShowUnlock();
        return Loc.L("需要激活后才能继续使用。");
    }

    public static void NotifyChanged() => Current.Changed?.Invoke();

    public static void OpenPurchase()
    {
        // UseShellExecute must be true for Process.Start to open a URL in the default browser. On
        // .NET it defaults to false.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            PurchasePage.Resolve(null, ActivationServer.Resolve()).AbsoluteUri) { UseShellExecute = true });
    }

    public void OpenUpdate()
    {
        // Read once so the check and the launch see the same value.
        var url = UpdateUrl;
        if (url is null) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) { CrashLog.Write(ex); }
    }

}
