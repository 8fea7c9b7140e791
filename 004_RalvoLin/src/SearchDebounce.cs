/*
 * Delays a UI-thread action until typing pauses for the interval, restarting the one-shot timer on
 * each trigger and writing any exception from the action to the crash log.
 */
namespace RalvoLin;

/// <summary>搜索框的防抖：敲一个字符就计时，静候后回到界面线程执行，避免每键一击都重建列表。</summary>
internal sealed class SearchDebounce
{
    readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    readonly Action _action;

    public SearchDebounce(Microsoft.UI.Dispatching.DispatcherQueue queue, Action action, int milliseconds = 200)
    {
        _action = action;
        _timer = queue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => Run();
    }

    public void Trigger()
    {
        // Stop then Start restarts the countdown, so only the last keystroke in a burst runs the
        // action.
        _timer.Stop();
        _timer.Start();
    }

    public void Cancel() => _timer.Stop();

    void Run()
    {
        _timer.Stop();
        try { _action(); } catch (Exception exception) { CrashLog.Write(exception); }
    }
}
