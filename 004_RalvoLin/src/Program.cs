using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;
using XamlApplication = Microsoft.UI.Xaml.Application;

namespace RalvoLin;

/// <summary>
/// Custom entry point: keeps a single instance per session, forwards later
/// launches to the running window, then starts the XAML application on a
/// <c>DispatcherQueueSynchronizationContext</c>.
/// </summary>
public static class Program
{
    // The "Local" prefix scopes the objects to the current login session.
    private const string MutexName = @"Local\RalvoLin.Instance";
    private const string ActivateName = @"Local\RalvoLin.Activate";
    private const string AckName = @"Local\RalvoLin.Activate.Ack";

    private static Mutex? _instance;
    private static EventWaitHandle? _activate;
    private static MainWindow? _window;

    // Published with Volatile/Interlocked rather than plain accesses: the
    // listener thread volatile-reads _window after the main thread
    // volatile-writes it. Set when an activation request arrives before the
    // window exists; Attach applies it once the window is handed over.
    private static int _pending;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    [STAThread]
    private static void Main(string[] args)
    {
        // Per-monitor v2 DPI awareness. A failure only means awareness was
        // already set, e.g. by the manifest.
        SetProcessDpiAwarenessContext(new nint(-4));

        // A second instance wakes the running one and exits; a second tray
        // launch exits silently.
        if (!ClaimInstance(trayOnly: args.Contains("--tray")))
        {
            return;
        }

        // Background thread that surfaces the window when another launch
        // signals.
        new Thread(ListenForActivate) { IsBackground = true, Name = "RalvoLin.Activate" }.Start();

        Loc.Initialize();

        // COM wrappers must be set up before XamlApplication.Start creates any WinRT objects.
        WinRT.ComWrappersSupport.InitializeComWrappers();

        try
        {
            XamlApplication.Start(_ =>
            {
                // The synchronization context must be set on the UI thread before App is built so
                // awaits resume there.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(
                        DispatcherQueue.GetForCurrentThread()));

                new App();
            });
        }
        finally
        {
            // Normal exit path releases the singleton slot so a restart can
            // claim it immediately rather than after kernel object cleanup.
            try { _instance?.ReleaseMutex(); } catch (ApplicationException) { }
            // Disposed before the mutex, after the XAML loop ends.
            _activate?.Dispose();
            _instance?.Dispose();
        }
    }

    private static bool ClaimInstance(bool trayOnly)
    {
        // Not initially owned: ownership is taken through WaitOne so an abandoned mutex is
        // reported rather than hidden.
        _instance = new Mutex(initiallyOwned: false, MutexName);
        try
        {
            // A zero timeout tests the mutex without blocking; failing means another instance in
            // this session owns it.
            if (!_instance.WaitOne(millisecondsTimeout: 0))
            {
                if (!trayOnly)
                {
                    // A tray launch must not bring the running window forward, so only a normal
                    // launch asks.
                    AskRunningInstance();
                }
                return false;
            }
        }
        // The previous owner died without releasing; the kernel hands the
        // wait to us and the mutex is ours either way.
        catch (AbandonedMutexException) { }

        // Auto-reset: each launch raises exactly one wake, whatever the
        // listener is doing at the time.
        _activate = new EventWaitHandle(
            initialState: false, EventResetMode.AutoReset, ActivateName);
        return true;
    }

    /// <summary>Wakes the running instance and waits for it to acknowledge.</summary>
    private static void AskRunningInstance()
    {
        // Let the running instance bring its window to the foreground.
        AllowSetForegroundWindow(-1);

        using EventWaitHandle ack = new(
            initialState: false, EventResetMode.AutoReset, AckName);

        // The owner claims the mutex a few milliseconds before it creates
        // the event, so retry the open briefly.
        for (int i = 0; i < 25; i++)
        {
            try
            {
                using EventWaitHandle activate = EventWaitHandle.OpenExisting(ActivateName);
                activate.Set();
                // Wait for the owner to show its window before exiting.
                ack.WaitOne(TimeSpan.FromSeconds(2));
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(40);
            }
        }
    }

    private static void ListenForActivate()
    {
        EventWaitHandle? activate = _activate;
        if (activate is null)
        {
            return;
        }
        while (true)
        {
            try
            {
                // WaitOne with no timeout blocks until a launch signals; a false result ends the
                // loop.
                if (!activate.WaitOne())
                {
                    break;
                }
            }
            catch (ObjectDisposedException)
            {
                // The handle is disposed on exit while this background thread may still be
                // waiting.
                break;
            }

            // Reading the window before marking pending avoids a spurious flag once Attach has
            // run.
            MainWindow? window = Volatile.Read(ref _window);
            if (window is null)
            {
                // No window yet: mark the request and let Attach apply it.
                Interlocked.Exchange(ref _pending, 1);
                // Re-read after the Exchange so a window attached in between is not missed.
                window = Volatile.Read(ref _window);
                if (window is null)
                {
                    continue;
                }
                // Attach landed between the two reads: it may have read
                // _pending == 0 before the Exchange above, so posting here
                // is the only path that is guaranteed to see this request.
                // Losing the race to Attach's own take is fine — then the
                // flag is already 0 and nothing is posted twice.
                if (Interlocked.Exchange(ref _pending, 0) != 1)
                {
                    continue;
                }
            }
            window.DispatcherQueue.TryEnqueue(ShowRunningWindow);
        }
    }

    /// <summary>
    /// Hands the finished window to the activation thread, applying any
    /// request that arrived before it existed.
    /// </summary>
    public static void Attach(MainWindow window)
    {
        Volatile.Write(ref _window, window);
        // Taking the flag with Exchange means either Attach or the listener posts a pending
        // request, never both.
        if (Interlocked.Exchange(ref _pending, 0) == 1)
        {
            window.DispatcherQueue.TryEnqueue(ShowRunningWindow);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Runs on the UI thread: shows the window and acknowledges the launch
    /// that asked for it.
    /// </summary>
    private static void ShowRunningWindow()
    {
        // The window may be gone at shutdown, so a null window simply skips the show and still
        // acknowledges.
        Volatile.Read(ref _window)?.ShowFromTray();
        try
        {
            using EventWaitHandle ack = EventWaitHandle.OpenExisting(AckName);
            // The ack is auto-reset, so one Set releases exactly the one waiting launch.
            ack.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // The caller may have stopped waiting already.
        }
    }
}
