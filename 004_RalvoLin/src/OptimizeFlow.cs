/*
 * Runs a three-stage optimization page (welcome, running, done) inside a shell made of a top bar,
 * a stage host and an orb bar. A click on the orb while on Welcome calls RunAsync, which checks
 * activation, creates a fresh Relay and cancellation source, shows Running, awaits
 * OptimizeEngine.RunAsync, then shows Done or returns to Welcome with a message. Progress reaches
 * the page only through the Relay, which a 150 ms dispatcher timer polls to update the step text.
 * Go is the one place that switches stages and resets the orb, bar and timer. ReleaseIdle, bound
 * through PageMemory, clears state and blocks Go until Loaded rebuilds the Welcome stage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalvoLin.Engine;

namespace RalvoLin;

/// <summary>系统优化 —— 欢迎 → 运行 → 完成，底栏保留「运行」按钮。</summary>
internal sealed class OptimizeFlow
{
    private enum Stage { Welcome, Running, Done }

    private readonly Grid _frame;
    private readonly Ui.StageHost _stage = new();
    private readonly Ui.OrbBarView _bar;
    private readonly Ui.Orb _orb = new(Loc.L("运行"));
    private readonly ContentControl _top = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

    private Stage _current;
    /// <summary>
    /// Set by RunAsync and read by Done, so Done must only be built after a run has returned;
    /// ReleaseIdle sets it back to null.
    /// </summary>
    private CleanResult _result;
    /// <summary>
    /// Shown in gold on the Welcome page; set when a run is refused or fails, and cleared when a
    /// new run starts.
    /// </summary>
    private string _message;
    /// <summary>
    /// Replaced for each run, so Tick never shows progress left over from an earlier run.
    /// </summary>
    private Relay _relay = new();
    private DispatcherQueueTimer _timer;
    /// <summary>
    /// Created by Running and read by Tick; it is never cleared, so it may still point at an
    /// earlier Running page.
    /// </summary>
    private TextBlock _step;
    private CancellationTokenSource _cts;
    private bool _released;

    public OptimizeFlow()
    {
        _bar = new Ui.OrbBarView(_orb);
        _frame = Kit.Shell(_top, _stage, _bar);
        PageMemory.Bind(_frame, ReleaseIdle);

        // Clicks at any other stage are ignored, so a run cannot be started twice from the orb;
        // the task is discarded because RunAsync catches its own exceptions.
        _orb.Clicked += () => { if (_current == Stage.Welcome) _ = RunAsync(); };

        // 计时器只在运行状态下工作 —— 离开页面就停掉
        _frame.Unloaded += (_, _) => _timer?.Stop();
        _frame.Loaded += (_, _) =>
        {
            // Content is null on the first load and after ReleaseIdle, so the page is rebuilt from
            // Welcome; when returning to a page that is still running, the timer stopped by
            // Unloaded is started again.
            if (_stage.Content == null) { _released = false; Go(Stage.Welcome); }
            else if (_current == Stage.Running) _timer?.Start();
        };
    }

    public UIElement Root => _frame;

    /// <summary>长时间离开 / 最小化后释放闲置状态。</summary>
    private void ReleaseIdle()
    {
        // Idempotent: a second call does nothing. After release, Go refuses to switch stages, so
        // the page stays blank until Loaded builds it again.
        if (_released) return;
        _released = true;
        _cts?.Cancel();
        _timer?.Stop();
        _result = null;
        _relay = new Relay();
        _stage.Content = null;
    }

    private void Go(Stage stage)
    {
        if (_released) return;
        // _current must be set before BuildTop runs, because BuildTop reads it to decide whether
        // to add the back button.
        _current = stage;
        // The timer is stopped on every switch, so only the Running case below starts it again.
        _timer?.Stop();
        _top.Content = stage == Stage.Welcome ? Kit.EmptyTop() : BuildTop();
        _stage.Show(stage switch
        {
            Stage.Welcome => Welcome(),
            Stage.Running => Running(),
            _ => Done(),
        }, true);
        switch (stage)
        {
            case Stage.Welcome:
                _orb.Set(Loc.L("运行"), Ui.OrbPhase.Idle, 0);
                _orb.Enabled = true;
                _bar.Set(null, null, true);
                break;
            case Stage.Running:
                _orb.Set(Loc.L("优化中"), Ui.OrbPhase.Indeterminate, 0);
                _bar.Set(null, null, true);
                // The timer is created once and reused; removing Tick before adding it keeps
                // exactly one handler across repeated runs.
                _timer ??= _frame.DispatcherQueue.CreateTimer();
                _timer.Interval = TimeSpan.FromMilliseconds(150);
                _timer.Tick -= Tick;
                _timer.Tick += Tick;
                _timer.Start();
                break;
            default:
                _bar.Set(null, null, false);
                break;
        }
    }

    /// <summary>用计时器把最新进度读出来（进度回调可能来自后台线程）。</summary>
    private void Tick(DispatcherQueueTimer sender, object args)
    {
        // Nothing is updated until a Running page exists and the engine has reported progress.
        if (_step == null || _relay.Latest is not { } progress) return;
        var tasks = OptimizeEngine.Tasks;
        int number = 0;
        // number becomes the 1-based index of the last task whose Title equals the reported Path,
        // or 0 if none matches; if Path matches the third of five tasks, the text ends in "3/5".
        for (int i = 0; i < tasks.Count; i++)
            if (tasks[i].Title == progress.Path) number = i + 1;
        _step.Text = Loc.L("正在{0}…  {1}/{2}", progress.Path, number, tasks.Count);
    }

    private UIElement BuildTop()
    {
        Button back = null;
        // The back pill appears only on Done; it leads to Welcome, where the orb is enabled again.
        if (_current == Stage.Done)
        {
            back = Ui.Pill(Loc.L("重新开始"), "chevron.left");
            back.Click += (_, _) => Go(Stage.Welcome);
        }
        return Kit.TopBar(Loc.L("系统优化"), back);
    }

    private UIElement Welcome()
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 430 };
        var title = Ui.Text(Loc.L("系统优化"), 36, 1, Microsoft.UI.Text.FontWeights.Bold, false);
        title.FontFamily = Ui.Display;
        title.CharacterSpacing = -14;
        text.Children.Add(title);
        var intro = Ui.Text(Loc.L("一键完成日常维护，让电脑保持流畅。"), 17, 0.78, null, true);
        intro.Margin = new Thickness(0, 10, 0, 0);
        text.Children.Add(intro);
        text.Children.Add(Benefit(Loc.L("一键完成"), Loc.L("点击运行即可自动完成全部维护，无需逐项选择。"), "wand", 32));
        text.Children.Add(Benefit(Loc.L("只在需要时授权"), Loc.L("需要管理员权限的步骤会弹出系统授权窗口。"), "lock", 26));
        // Carries the reason the last attempt did not run or did not finish.
        if (_message != null)
        {
            var note = Ui.Text(_message, 13, 1, null, true);
            note.Foreground = Ui.Br(Ui.Gold);
            note.Margin = new Thickness(0, 22, 0, 0);
            text.Children.Add(note);
        }

        var grid = new Grid { ColumnSpacing = 44, MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(32, 0, 32, 40) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        var art = Ui.IllustrationView("optimize", 270, Ui.IllustrationMode.Idle);
        Grid.SetColumn(art, 1);
        grid.Children.Add(art);
        return grid;
    }

    /// <summary>
    /// A fixed 40-pixel icon column next to a star column, so wrapped detail text stays aligned
    /// under the title.
    /// </summary>
    private static UIElement Benefit(string title, string detail, string icon, double top)
    {
        var grid = new Grid { ColumnSpacing = 16, Margin = new Thickness(0, top, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = Ui.Icon(icon, 26, Ui.White(0.62), 1.5);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(glyph);
        var copy = new StackPanel { Spacing = 4 };
        copy.Children.Add(Ui.Text(title, 17, 1, Microsoft.UI.Text.FontWeights.Medium, false));
        copy.Children.Add(Ui.Text(detail, 13.5, 0.66, null, true));
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        return grid;
    }

    private UIElement Running()
    {
        var panel = Kit.Column(0);
        panel.Children.Add(Ui.IllustrationView("optimize", 260, Ui.IllustrationMode.Working));
        var heading = Ui.Text(Loc.L("正在优化您的电脑…"), 27, 1, Microsoft.UI.Text.FontWeights.Bold, false);
        heading.FontFamily = Ui.Display;
        heading.Margin = new Thickness(0, 20, 0, 0);
        panel.Children.Add(Kit.Center(heading, null));
        _step = Ui.Text(Loc.L("正在准备…"), 14, 0.62, null, false);
        panel.Children.Add(Kit.Center(_step, new Thickness(0, 12, 0, 0)));
        panel.Children.Add(Kit.Center(Kit.InfoPill(Loc.L("如出现系统授权窗口，请选择允许。")), new Thickness(0, 14, 0, 0)));
        var page = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        page.Children.Add(panel);
        return page;
    }

    private UIElement Done()
    {
        // Deleted is shown as the count of completed maintenance tasks.
        int done = _result.Deleted, failed = _result.Failed;
        var body = new StackPanel { MaxWidth = 440, VerticalAlignment = VerticalAlignment.Center };
        // The full-success headline and summary are used only when failed is 0.
        var headline = Ui.Text(failed == 0 ? Loc.L("优化完成") : Loc.L("优化已完成，部分未成功"), 30, 1, Microsoft.UI.Text.FontWeights.Bold, false);
        headline.FontFamily = Ui.Display;
        headline.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(headline);
        var summary = Ui.Text(failed == 0 ? Loc.L("您的电脑现在运行起来应该更加顺畅。") : Loc.L("其余维护已正常完成。"), 16, 0.82, null, true);
        summary.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(summary);
        body.Children.Add(DoneRow(Loc.L("{0} 项", done), Loc.L("维护已完成"), Ui.Green, false, 24));
        // The freed-space row is shown only when the run reports a positive byte count.
        if (_result.FreedBytes > 0) body.Children.Add(DoneRow(ByteText.Format(_result.FreedBytes), Loc.L("已释放的空间"), Ui.Cyan, false, 18));
        if (failed > 0) body.Children.Add(DoneRow(Loc.L("{0} 项", failed), Loc.L("未能完成"), Ui.Gold, true, 18));

        var page = new Grid { ColumnSpacing = 36, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(32, 0, 32, 0) };
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        page.Children.Add(Ui.IllustrationView("optimize", 250, Ui.IllustrationMode.Done));
        Grid.SetColumn(body, 1);
        page.Children.Add(body);
        return page;
    }

    /// <summary>
    /// warning chooses the triangle icon over the check mark.
    /// </summary>
    private static UIElement DoneRow(string value, string label, Windows.UI.Color tint, bool warning, double top)
    {
        var grid = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, top, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var check = Ui.Icon(warning ? "exclamationmark.triangle" : "checkmark.circle", 24, Ui.Br(tint), 1.9);
        check.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(check);
        var copy = new StackPanel { Spacing = 2 };
        copy.Children.Add(Ui.Number(value, 24, Ui.White(1), null));
        copy.Children.Add(Ui.Text(label, 13.5, 0.74, null, false));
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        return grid;
    }

    private async Task RunAsync()
    {
        // When ActivationPrompt returns a message, the run stops here and the Welcome page is
        // rebuilt to show that message.
        if (AppServices.ActivationPrompt() is { } message) { _message = message; Go(Stage.Welcome); return; }
        _message = null;
        _relay = new Relay();
        // Any earlier token is cancelled before a new source replaces it, so ReleaseIdle always
        // cancels the current run.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        Go(Stage.Running);
        try
        {
            _result = await OptimizeEngine.RunAsync(_relay, _cts.Token);
            // If the page was released while awaiting, Go would do nothing anyway; returning here
            // also skips the completion notification.
            if (_released) return;
            Go(Stage.Done);
            JobNotifier.JobDone("optimize", _result.Failed == 0 ? Loc.L("已完成 {0} 项维护任务。", _result.Deleted) : Loc.L("完成 {0} 项，失败 {1} 项。", _result.Deleted, _result.Failed), null);
        }
        catch (LicenseRequiredException)
        {
            // A license error sends the user to the unlock UI and leaves the page on Welcome with
            // an activation message.
            _message = Loc.L("需要激活后才能优化。");
            AppServices.ShowUnlock();
            Go(Stage.Welcome);
        }
        catch (Exception)
        {
            // Any other exception, including one raised by cancellation, returns to Welcome with a
            // retry message; after a release, Go does nothing here.
            _message = Loc.L("优化没有完成，请稍后再试。");
            Go(Stage.Welcome);
        }
    }
}
