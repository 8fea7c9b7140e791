/*
 * Lists the installed apps with live sizes, builds a removal plan when one is opened, runs the
 * uninstall and shows how it went. Every screen change goes through Go, which sets _current and
 * rebuilds the top bar, the content and the bottom bar from it. The async methods therefore store
 * their results in fields (_apps, _plan, _leftovers, _outcome, _message) before calling Go.
 * ReleaseIdle cancels both reading tokens and drops that data, and each continuation checks
 * _released after its await. Background sizing repaints rows through the painters kept in
 * _applyRow.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using RalvoLin.Engine;

namespace RalvoLin;

/// Lists the installed apps with their sizes, and removes one: its own uninstaller runs first,
/// then the leftovers the user keeps ticked go to the recycle bin.
sealed class UninstallPage
{
    /// <summary>
    /// A property rather than a field, so Loc.L runs each time a top bar is built.
    /// </summary>
    static string Title => Loc.L("卸载应用");
    /// <summary>
    /// Alpha 0, so backgrounds and borders set to it vanish while the control keeps its hit area.
    /// </summary>
    static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);

    readonly Grid _frame;
    readonly Ui.StageHost _host = new();
    readonly Ui.Orb _orb = new(Loc.L("卸载"));
    readonly Ui.OrbBarView _bar;
    readonly ContentControl _top = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly UninstallEngine _engine = new();
    /// <summary>Apps whose size is known; the rest show a spinner until it is.</summary>
    readonly HashSet<InstalledApp> _measured = new();
    /// <summary>
    /// Maps an app to the Paint closure of its realized row. Recycled rows remove their entry, and
    /// the map is cleared whenever the list or its ItemsSource is rebuilt, so a late size only
    /// repaints a row that exists.
    /// </summary>
    readonly Dictionary<InstalledApp, Action> _applyRow = new();

    /// <summary>
    /// _visible is the same list object as _apps when the query is empty, and a filtered copy
    /// otherwise.
    /// </summary>
    List<InstalledApp> _apps = new();
    List<InstalledApp> _visible = new();
    /// <summary>
    /// Starts as Loading, the first Stage value.
    /// </summary>
    Stage _current;
    /// <summary>
    /// Kept across list rebuilds, because List hands it back to the new search field.
    /// </summary>
    string _query = "";
    /// <summary>
    /// Shown as a notice on the list or plan screen; the next load or open sets it back to null.
    /// </summary>
    string? _message;
    Ui.NoticeKind _messageKind = Ui.NoticeKind.Warning;
    UninstallPlan? _plan;
    ScanReport? _leftovers;
    UninstallOutcome? _outcome;
    /// <summary>Reading the list and the sizes; a plan's reading has its own.</summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Kept apart from _cts so that leaving a plan or opening another app stops only the leftover
    /// search, not the sizing.
    /// </summary>
    CancellationTokenSource? _planCts;
    DispatcherQueueTimer? _timer;
    /// <summary>
    /// Progress sink for a running uninstall, which Tick polls for the latest path.
    /// </summary>
    Relay _relay = new();
    /// <summary>
    /// Set by ReleaseIdle; Go, Tick and every async continuation return early once it is true.
    /// </summary>
    bool _released;

    ListView? _list;
    ContentControl _emptyHost = new();
    /// <summary>
    /// Filled by Working, BuildBar (plan stage) and List, which are the screens that own them.
    /// </summary>
    TextBlock? _pathText, _caption, _summary;

    public UninstallPage()
    {
        // _bar wraps the orb, so it is built here rather than in a field initializer.
        _bar = new(_orb);
        _frame = Kit.Shell(_top, _host, _bar);
        PageMemory.Bind(_frame, ReleaseIdle);

        // Clicks outside the plan stage are ignored, so pressing the orb while an uninstall runs
        // cannot start a second one.
        _orb.Clicked += () => { if (_current == Stage.Plan) _ = UninstallAsync(); };
        // The progress timer only runs while the page is loaded; Loaded restarts it if the
        // uninstall is still running.
        _frame.Unloaded += (_, _) => _timer?.Stop();
        _frame.Loaded += (_, _) =>
        {
            // An empty host means nothing has been shown yet, so the app list is read; otherwise
            // the screen built earlier stays as it is.
            if (_host.Content is null) _ = LoadAsync();
            else if (_current == Stage.Working) _timer?.Start();
        };
    }

    public UIElement Root => _frame;

    XamlRoot? XamlRoot => _frame.XamlRoot;

    /// <summary>Styles a search box that sits without a frame of its own inside its search field.</summary>
    public static void StyleSearch(TextBox box)
    {
        box.Foreground = Ui.White(0.94);
        box.Background = Ui.Br(Clear);
        // Covers the rest, PointerOver and Focused states: "Focused" gives keys such as
        // TextControlBackgroundFocused, so the box stays transparent in every one of them.
        foreach (var state in new[] { "", "PointerOver", "Focused" })
        {
            box.Resources["TextControlBackground" + state] = Ui.Br(Clear);
            box.Resources["TextControlBorderBrush" + state] = Ui.Br(Clear);
            box.Resources["TextControlForeground" + state] = Ui.White(0.94);
            box.Resources["TextControlPlaceholderForeground" + state] = Ui.White(0.45);
        }
        box.Resources["TextControlButtonForeground"] = Ui.White(0.6);
    }

    /// <summary>Stops what is being read and drops it; a running uninstall has no token and finishes.</summary>
    void ReleaseIdle()
    {
        if (_released) return;
        _released = true;
        _cts?.Cancel();
        _planCts?.Cancel();
        _timer?.Stop();
        _apps = new();
        _visible = new();
        _measured.Clear();
        _applyRow.Clear();
        _plan = null;
        _leftovers = null;
        if (_list is not null) _list.ItemsSource = null;
        _list = null;
        // The running uninstall keeps reporting to the old relay, which nothing reads any more.
        _relay = new();
        _host.Content = null;
    }

    void Go(Stage stage)
    {
        if (_released) return;
        // Set before BuildTop and BuildBar, because both switch on it.
        _current = stage;
        // Stopped for every stage and restarted below only for Working, so it never ticks on
        // another screen.
        _timer?.Stop();
        _top.Content = BuildTop();
        // The flag passed with the content is false only for the list.
        _host.Show(stage switch
        {
            Stage.Loading => FileReview.Busy("uninstall", Loc.L("正在读取已安装的应用…"), "", null).Root,
            Stage.List => List(),
            Stage.Planning => FileReview.Busy("uninstall", Loc.L("正在查找残留文件…"), _plan?.App.Name ?? "", null).Root,
            Stage.Plan => Plan(),
            Stage.Working => Working(),
            _ => Done(),
        }, stage != Stage.List);
        BuildBar();
        if (stage == Stage.Working)
        {
            // Created on the first uninstall and reused. Detaching Tick before attaching it keeps
            // a single handler when Working is entered again.
            _timer ??= _frame.DispatcherQueue.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(150);
            _timer.Tick -= Tick;
            _timer.Tick += Tick;
            _timer.Start();
        }
    }

    void Tick(DispatcherQueueTimer sender, object args)
    {
        // Polls every 150 ms and shows only the newest path, so the UI is not updated once per
        // removed file.
        if (_released || _pathText is null || _relay.Latest is not { } progress) return;
        _pathText.Text = Ui.ShortPath(progress.Path);
    }

    UIElement BuildTop()
    {
        switch (_current)
        {
            case Stage.List:
                var refresh = Ui.Pill(Loc.L("刷新"), "arrow.clockwise");
                // LoadAsync cancels the previous read, including any sizing still running, before
                // it starts again.
                refresh.Click += (_, _) => _ = LoadAsync();
                return Kit.TopBar(Title, refresh);
            case Stage.Planning:
            case Stage.Plan:
            case Stage.Done:
                var back = Ui.Pill(Loc.L("返回应用列表"), "chevron.left");
                // Leaving while leftovers are searched stops that search.
                back.Click += (_, _) => { _planCts?.Cancel(); ShowList(); };
                return Kit.TopBar(Title, back);
            default:
                return Kit.TopBar(Title, null);
        }
    }

    /// <summary>
    /// In the plan stage the orb is an enabled "uninstall" button with a caption showing the
    /// selected bytes. While working it shows an indeterminate spin, and on every other stage the
    /// bar is hidden.
    /// </summary>
    void BuildBar()
    {
        if (_current == Stage.Plan && _plan is { } plan)
        {
            _orb.BusyActionable = false;
            _orb.Enabled = true;
            _orb.Set(Loc.L("卸载"), Ui.OrbPhase.Idle, 0);
            // Kept in a field so that ticking rows in the plan table can update the caption text
            // in place.
            _caption = Ui.OrbCaption(plan.SelectedBytes);
            _bar.Set(null, _caption, true);
        }
        else if (_current is Stage.Working)
        {
            _orb.BusyActionable = false;
            _orb.Enabled = true;
            _orb.Set(Loc.L("卸载中"), Ui.OrbPhase.Indeterminate, 0);
            _bar.Set(null, null, true);
        }
        else
        {
            _bar.Set(null, null, false);
        }
    }

    // ------------------------------------------------------------- list ----

    async Task LoadAsync()
    {
        // Cancelling first stops an earlier discovery or sizing pass, so two passes never paint
        // the same list.
        _cts?.Cancel();
        _cts = new();
        var token = _cts.Token;
        _message = null;
        Go(Stage.Loading);
        try
        {
            var apps = await _engine.DiscoverAsync(token);
            if (_released) return;
            _apps = apps;
            // The apps are new objects, so the sizes recorded for the old ones no longer apply.
            _measured.Clear();
            Go(Stage.List);
            // The list is shown first, with spinners, and the sizes then fill in row by row.
            await MeasureAsync(apps, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // On failure the list is shown with an error notice, and _apps keeps what it held
            // before.
            _message = Loc.L("没能读取已安装的应用，请稍后再试。");
            _messageKind = Ui.NoticeKind.Error;
            Go(Stage.List);
        }
    }

    /// <summary>Sizes each app off the UI thread and repaints its row as the size arrives.</summary>
    Task MeasureAsync(List<InstalledApp> apps, CancellationToken token) => Task.Run(() =>
    {
        foreach (var app in apps)
        {
            // Checked between apps, so a cancel takes effect once the current app has been
            // measured.
            token.ThrowIfCancellationRequested();
            // The size is read back later from the app through SizeOf, not from a return value.
            UninstallEngine.MeasureInstall(app, token);
            // Fields and rows are only touched on the UI thread, through one queued callback per
            // measured app.
            _frame.DispatcherQueue.TryEnqueue(() =>
            {
                if (_released) return;
                _measured.Add(app);
                if (_applyRow.TryGetValue(app, out var paint)) paint();
                RefreshSummary();
            });
        }
    }, token);

    /// <summary>
    /// An estimate above zero wins over the measured size. For example, estimate 0 and measured
    /// 5000 gives 5000, while estimate 3000 gives 3000 whatever was measured.
    /// </summary>
    static long SizeOf(InstalledApp app) => app.EstimatedBytes > 0 ? app.EstimatedBytes : app.MeasuredBytes;

    void ShowList()
    {
        // Clears the previous plan's state; _outcome is kept until the next run replaces it.
        _plan = null;
        _leftovers = null;
        Go(Stage.List);
    }

    UIElement List()
    {
        // A fresh list is about to get new containers, so the old painters would point at rows
        // that are no longer shown.
        _applyRow.Clear();
        var board = new Grid { RowSpacing = 12, Padding = new Thickness(32, 0, 32, 24) };
        board.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        board.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        board.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new Grid { ColumnSpacing = 8 };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _summary = Ui.Text("", 15, 1, FontWeights.SemiBold);
        _summary.VerticalAlignment = VerticalAlignment.Center;
        toolbar.Children.Add(_summary);
        var search = FileReview.SearchField(_query, query => { _query = query; RefreshVisible(); }, 240);
        Grid.SetColumn(search, 1);
        toolbar.Children.Add(search);
        board.Children.Add(toolbar);

        // The notice row is added only when there is a message; otherwise row 1 stays empty.
        if (_message is not null)
        {
            var notice = Ui.Notice(_message, _messageKind);
            Grid.SetRow(notice, 1);
            board.Children.Add(notice);
        }

        _list = TableParts.CreateList();
        // Rows are built in code as containers are prepared, not from a data template.
        _list.ContainerContentChanging += OnRowContainer;
        var host = new Grid();
        host.Children.Add(_list);
        // Shares the grid cell with the list, so the empty state is drawn over it at the top.
        _emptyHost = new() { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, IsTabStop = false };
        host.Children.Add(_emptyHost);
        var card = Ui.GlassCard(host, 6);
        Grid.SetRow(card, 2);
        board.Children.Add(card);
        RefreshVisible();
        return board;
    }

    void RefreshVisible()
    {
        // Matches on name or publisher, case-insensitive in the current culture. For example, the
        // query "pho" keeps an app named "Photos".
        _visible = _query.Length == 0 ? _apps
            : _apps.Where(app => app.Name.Contains(_query, StringComparison.CurrentCultureIgnoreCase)
                                 || app.Publisher.Contains(_query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Resetting ItemsSource below prepares the containers again, and they register fresh
        // painters.
        _applyRow.Clear();
        if (_list is not null) _list.ItemsSource = _visible;
        // Shown whenever _visible is empty, whether or not a query is set.
        _emptyHost.Content = _visible.Count == 0
            ? Ui.EmptyState("magnifyingglass", Loc.L("没有匹配的应用"), Loc.L("换个关键词试试。"))
            : null;
        RefreshSummary();
    }

    void RefreshSummary()
    {
        if (_summary is null) return;
        // Recomputed after every measurement, so the total follows the rows as their sizes arrive.
        _summary.Text = Loc.L("{0} 个应用 · {1}", _visible.Count, ByteText.Format(_visible.Sum(SizeOf)));
    }

    void OnRowContainer(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var app = (InstalledApp)args.Item;
        // A container going back for reuse drops its painter, so a late size cannot paint a row
        // now showing another app.
        if (args.InRecycleQueue) { _applyRow.Remove(app); return; }
        // Rows are only built into containers whose template root is a Grid.
        if (args.ItemContainer.ContentTemplateRoot is not Grid cell) return;
        var body = new StackPanel();
        body.Children.Add(AppRow(app));
        body.Children.Add(TableParts.Divider(62));
        cell.Children.Clear();
        cell.Children.Add(body);
        // Marks the container as prepared here, so the list does not fill it from its own
        // template.
        args.Handled = true;
    }

    UIElement AppRow(InstalledApp app)
    {
        var icon = ShellIcon.View(app.IconPath, app.Name, 32);
        icon.VerticalAlignment = VerticalAlignment.Center;
        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new MiddleText(app.Name, 13.5, Ui.White(0.94), false, FontWeights.Medium));
        // The subtitle is "publisher · source", or just the source when the publisher is empty.
        texts.Children.Add(Ui.Text(app.Publisher.Length > 0 ? Loc.L("{0} · {1}", app.Publisher, app.Source) : app.Source, 11.5, 0.48));
        var size = new ContentControl { VerticalAlignment = VerticalAlignment.Center, IsTabStop = false };
        var chevron = Ui.Icon("chevron.right", 11, Ui.White(0.32), 2.6);
        chevron.VerticalAlignment = VerticalAlignment.Center;

        var line = new Grid { ColumnSpacing = 14 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(icon);
        Grid.SetColumn(texts, 1);
        line.Children.Add(texts);
        Grid.SetColumn(size, 2);
        line.Children.Add(size);
        Grid.SetColumn(chevron, 3);
        line.Children.Add(chevron);

        var row = Ui.PlainButton(line, new CornerRadius(12), Ui.Br(Clear), padding: new Thickness(12, 9, 14, 9));
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        row.PointerEntered += (_, _) => row.Background = Ui.White(0.05);
        row.PointerExited += (_, _) => row.Background = Ui.Br(Clear);
        row.Click += (_, _) => _ = OpenAsync(app);
        // Shows a size once measured or estimated. A known size of zero gives "—", and an app with
        // no estimate that is still being measured gets a spinner.
        void Paint() => size.Content = _measured.Contains(app) || app.EstimatedBytes > 0
            ? Ui.Number(SizeOf(app) > 0 ? ByteText.Format(SizeOf(app)) : "—", 13, Ui.White(0.82))
            : new Spinner(14, Ui.White(0.5));
        // Registered so MeasureAsync can repaint this row later, and painted once now.
        _applyRow[app] = Paint;
        Paint();
        return row;
    }

    // ------------------------------------------------------------- plan ----

    async Task OpenAsync(InstalledApp app)
    {
        // A non-null prompt is shown on the list as a warning, and nothing is read.
        if (AppServices.ActivationPrompt() is { } prompt)
        {
            _message = prompt;
            _messageKind = Ui.NoticeKind.Warning;
            Go(Stage.List);
            return;
        }
        _message = null;
        // Opening another app stops the leftover search of the one before.
        _planCts?.Cancel();
        _planCts = new();
        // A plan holding only the app lets the Planning screen show its name while the preview
        // runs.
        _plan = new UninstallPlan { App = app };
        Go(Stage.Planning);
        try
        {
            var plan = await _engine.PreviewAsync(app, new ScanContext(), _planCts.Token);
            if (_released) return;
            _plan = plan;
            // The plan's own lists back the table, so ticking a row changes what the run removes.
            _leftovers = new ScanReport();
            _leftovers.AddGroup("automatic", Loc.L("应用残留")).Entries.AddRange(plan.Automatic);
            _leftovers.AddGroup("personal", Loc.L("个人数据")).Entries.AddRange(plan.Personal);
            // Empty groups are dropped, so "no leftovers" can be told by Groups.Count being zero.
            _leftovers.Groups.RemoveAll(group => group.Entries.Count == 0);
            Go(Stage.Plan);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // A failed preview returns to the list with an error notice.
            _message = Loc.L("没能读取这个应用的信息，请稍后再试。");
            _messageKind = Ui.NoticeKind.Error;
            ShowList();
        }
    }

    UIElement Plan()
    {
        // Go(Stage.Plan) is only reached once _plan holds a preview, here or on the way back from
        // UninstallAsync.
        var plan = _plan!;
        var layout = new Grid { RowSpacing = 12, Padding = new Thickness(32, 0, 32, 8) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = ShellIcon.View(plan.App.IconPath, plan.App.Name, 48);
        icon.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(icon);
        var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new MiddleText(plan.App.Name, 22, Ui.White(1), false, FontWeights.Bold));
        titles.Children.Add(Ui.Text(Loc.L("{0} · 应用本身 {1}", plan.App.Source, ByteText.Format(plan.AppBytes)), 12.5, 0.6));
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        layout.Children.Add(header);

        var notes = new StackPanel { Spacing = 8 };
        if (_message is not null) notes.Children.Add(Ui.Notice(_message, _messageKind));
        if (plan.KeepsData)
            notes.Children.Add(Ui.Notice(Loc.L("这个应用可能保存着聊天记录等个人数据，这些数据默认不会删除。"), Ui.NoticeKind.Warning));
        foreach (var note in plan.Notes) notes.Children.Add(Ui.Notice(note));
        // Covers both a missing report and a report whose groups were all empty.
        if (_leftovers is not { Groups.Count: > 0 })
            notes.Children.Add(Ui.Notice(Loc.L("没有发现残留文件，只会运行应用自带的卸载程序。")));
        Grid.SetRow(notes, 1);
        layout.Children.Add(notes);

        if (_leftovers is { Groups.Count: > 0 } report)
        {
            var table = new CleanListView(report);
            // The caption is read again from the plan, because the table edits the plan's own
            // entries.
            table.Changed += () => { if (_caption is not null) _caption.Text = ByteText.Format(plan.SelectedBytes); };
            table.MaxWidth = 820;
            Grid.SetRow(table, 2);
            layout.Children.Add(table);
        }
        return layout;
    }

    // ---------------------------------------------------------- working ----

    UIElement Working()
    {
        var busy = FileReview.Busy("uninstall", Loc.L("正在卸载…"), _plan?.App.Name ?? "",
            Loc.L("如果出现卸载程序的窗口，请在其中完成卸载。"));
        // Kept so that Tick can write the current path into the busy screen's detail line.
        _pathText = busy.Detail;
        return busy.Root;
    }

    async Task UninstallAsync()
    {
        // Needs a plan and a XamlRoot, because the confirmation dialog is shown on that root.
        if (_plan is not { } plan || XamlRoot is not { } root) return;
        // Checked again here; a prompt keeps the user on the plan, with the message shown as a
        // warning.
        if (AppServices.ActivationPrompt() is { } prompt)
        {
            _message = prompt;
            _messageKind = Ui.NoticeKind.Warning;
            Go(Stage.Plan);
            return;
        }
        // The app itself is counted in SelectedCount. With the app and 3 ticked leftovers, 4 − 1 =
        // 3 are named in the dialog; with none ticked the count is 0 and the shorter text is used.
        int leftovers = plan.SelectedCount - 1;
        if (!await Ui.Confirm(root, Loc.L("卸载“{0}”？", plan.App.Name),
                leftovers > 0
                    ? Loc.L("将运行应用自带的卸载程序。卸载完成后，选中的 {0} 项残留会移到回收站。", leftovers)
                    : Loc.L("将运行应用自带的卸载程序。"),
                Loc.L("卸载"), destructive: true)) return;

        _message = null;
        // A fresh relay keeps Tick from showing a path left over from an earlier run.
        _relay = new();
        Go(Stage.Working);
        try
        {
            // Like a cleanup, an uninstall is not stopped halfway, so it runs without a token.
            _outcome = await _engine.RunAsync(plan, new ScanContext(), _relay, CancellationToken.None);
            if (_released) return;
            // An app that is gone leaves the list; the rest keep their place.
            if (_outcome.Uninstalled) _apps = _apps.Where(app => !ReferenceEquals(app, plan.App)).ToList();
            Go(Stage.Done);
            // The notice has three outcomes: uninstalled with the freed size, only requested, or
            // not completed.
            JobNotifier.JobDone("uninstall", _outcome.Uninstalled
                ? Loc.L("已卸载 {0}，释放 {1}。", plan.App.Name, ByteText.Format(_outcome.FreedBytes))
                : _outcome.Requested ? Loc.L("已请求卸载 {0}。", plan.App.Name)
                : Loc.L("{0} 没有卸载完成。", plan.App.Name), null);
        }
        catch (LicenseRequiredException)
        {
            _message = Loc.L("需要激活后才能卸载。");
            _messageKind = Ui.NoticeKind.Warning;
            AppServices.ShowUnlock();
            Go(Stage.Plan);
        }
        catch (Exception)
        {
            _message = Loc.L("卸载没有完成，请稍后再试。");
            _messageKind = Ui.NoticeKind.Error;
            Go(Stage.Plan);
        }
    }

    UIElement Done()
    {
        // Go(Stage.Done) is only called right after RunAsync has set _outcome.
        var outcome = _outcome!;
        var name = _plan?.App.Name ?? "";
        var text = new StackPanel { MaxWidth = 430, VerticalAlignment = VerticalAlignment.Center };
        var title = Ui.Text(outcome.Uninstalled ? Loc.L("已卸载") : outcome.Requested ? Loc.L("已请求卸载") : Loc.L("没有卸载完成"),
            32, 1, FontWeights.Bold);
        title.FontFamily = Ui.Display;
        text.Children.Add(title);
        var app = new MiddleText(name, 16, Ui.White(0.82));
        app.Margin = new Thickness(0, 8, 0, 0);
        text.Children.Add(app);
        if (outcome.Uninstalled)
        {
            // Removed counts the app itself, so only more than one means leftovers were recycled.
            var stats = Ui.Text(outcome.Removed > 1
                    ? Loc.L("共处理 {0} 项，释放 {1}。残留文件已移到回收站。", outcome.Removed, ByteText.Format(outcome.FreedBytes))
                    : Loc.L("共处理 {0} 项，释放 {1}。", outcome.Removed, ByteText.Format(outcome.FreedBytes)),
                13.5, 0.7, wrap: true);
            stats.Margin = new Thickness(0, 14, 0, 0);
            text.Children.Add(stats);
        }
        var notes = new StackPanel { Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        // Shown only when at least one item could not be removed.
        if (outcome.Failed > 0)
            notes.Children.Add(Ui.Notice(Loc.L("{0} 项没能移除，可能正在被其他程序使用。", outcome.Failed), Ui.NoticeKind.Warning));
        foreach (var note in outcome.Notes) notes.Children.Add(Ui.Notice(note));
        text.Children.Add(notes);
        var back = Ui.FlowButton(Loc.L("返回应用列表"), "list.bullet", Ui.FlowKind.Secondary);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.Margin = new Thickness(0, 24, 0, 0);
        back.Click += (_, _) => ShowList();
        text.Children.Add(back);
        return FileReview.SideBySide(text, Ui.IllustrationView(Ui.IllustrationKey("uninstall"), 270,
            Ui.IllustrationMode.Done));
    }

    /// <summary>
    /// Loading comes first, so it is the default value _current starts with.
    /// </summary>
    enum Stage { Loading, List, Planning, Plan, Working, Done }
}
