/*
 * Runs one clean page through five stages: welcome, scanning, results, cleaning and done. The orb
 * in the bottom bar is the main action at each stage. Go is the single stage switch: it records
 * the stage, then rebuilds the top bar, the stage body and the orb bar, and for scanning or
 * cleaning starts a 110 ms dispatcher timer. That timer copies progress from a Relay, which the
 * spec's Scan and Clean delegates write into, onto the visible list. ScanAsync and CleanAsync
 * store the ScanReport and CleanResult that the results, empty and done views read, and fall back
 * to an earlier stage with a status message on cancellation or failure. When CategoryOptions are
 * present, the header, welcome, empty and done views switch to a detail-page layout with a back
 * button; ReleaseIdle drops views and data and blocks redraws until the frame loads again.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalvoLin.Activation;
using RalvoLin.Engine;

namespace RalvoLin;

// 一个"扫描 → 选择 → 清理"功能的完整流程（清理页）：
//   欢迎（静态插图 + 扫描）→ 扫描中（文件名滚动）→ 结果（列表 + 底部球与已选大小）
//   → 清理中 → 完成。
// 底部的球是各阶段的主操作入口。
sealed class CleanFlow
{
    enum Stage { Welcome, Scanning, Results, Cleaning, Done }

    readonly CleanSpec _spec;
    readonly CategoryOptions? _category;
    /// <summary>
    /// The host's Content being null is the signal, read by the Loaded handler, that the page was
    /// never built or was released and must start again from Welcome.
    /// </summary>
    readonly Ui.StageHost _stage = new();
    readonly Grid _frame;
    readonly ContentControl _top = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly Ui.OrbBarView _bar;
    readonly string _illustration;
    readonly Ui.Orb _orb = new(Loc.L("扫描"));

    Stage _current = Stage.Welcome;
    CancellationTokenSource? _cts;
    // 页面空闲时释放视图和结果；释放后直到再次显示都不再更新界面。
    bool _released;
    ScanReport? _report;
    CleanResult? _result;
    /// <summary>
    /// Kept from Results into Cleaning, so the same list (with the user's ticks) shows cleaning
    /// progress; set to null wherever a freshly built table is needed.
    /// </summary>
    CleanListView? _table;
    ScanListView? _scanList;
    int _rowsShown;       // 已添加到列表的行数
    Relay _relay = new(); // 扫描进度 → UI 的线程安全桥
    /// <summary>
    /// Status text shared across stages; the welcome, results and empty views each show it.
    /// ScanAsync and CleanAsync clear it when they start. Info kind renders as a pill on welcome;
    /// other kinds render as a notice.
    /// </summary>
    string? _message;
    Ui.NoticeKind _messageKind = Ui.NoticeKind.Info;
    /// <summary>
    /// Created lazily on the first StartTimer from the frame's dispatcher queue, then reused for
    /// every later busy stage.
    /// </summary>
    DispatcherQueueTimer? _timer;
    /// <summary>
    /// Selected-size label beside the orb on the results stage; null when no caption is shown, so
    /// the table's Changed handler skips updating it.
    /// </summary>
    TextBlock? _caption;

    public CleanFlow(CleanSpec spec)
    {
        _spec = spec;
        _category = spec.Category;
        _illustration = Ui.IllustrationKey(spec.Id);
        _bar = new Ui.OrbBarView(_orb);
        _frame = Kit.Shell(_top, _stage, _bar);
        // Hands ReleaseIdle to PageMemory for this frame; ReleaseIdle guards itself with
        // _released, so repeated calls are harmless.
        PageMemory.Bind(_frame, ReleaseIdle);

        _orb.Clicked += OnOrb;
        // No ticks run while the page is off screen; the Loaded handler below restarts the timer
        // if a scan or clean is still in progress.
        _frame.Unloaded += (_, _) => _timer?.Stop();
        _frame.Loaded += (_, _) =>
        {
            // Null content means first load or a prior ReleaseIdle, which also dropped the report,
            // so the flag is cleared and the flow restarts at Welcome; otherwise the kept views
            // resume, with the timer restarted only for busy stages.
            if (_stage.Content == null) { _released = false; Go(Stage.Welcome, fade: true); return; }
            if (_current is Stage.Scanning or Stage.Cleaning) StartTimer();
        };
    }

    public UIElement Root => _frame;
    XamlRoot? XamlRoot => _frame.XamlRoot;

    public void ReleaseIdle()
    {
        // Idempotent: only the first call after a load does the teardown.
        if (_released) return;
        _released = true;
        // Cancels a running scan; cleaning runs on CancellationToken.None and is not stopped here,
        // its completion just skips the Done view because _released is set.
        _cts?.Cancel();
        _timer?.Stop();
        _report = null;
        _result = null;
        _table = null;
        _scanList = null;
        // A fresh Relay means Tick no longer reads rows that the abandoned work may still push
        // into the old one.
        _relay = new();
        _stage.Content = null;
    }

    // ----- 阶段切换 -----
    void Go(Stage stage, bool fade = true)
    {
        // Once released, no stage change rebuilds the views until the page is loaded again.
        if (_released) return;
        // The stage is stored first because BuildTop, BuildStage and BuildBar all branch on
        // _current.
        _current = stage;
        // Stopping the timer before the views are replaced keeps a Tick from writing into a list
        // that is about to be discarded; it is restarted only for the two busy stages.
        _timer?.Stop();
        _top.Content = BuildTop();
        _stage.Show(BuildStage(), fade);
        BuildBar();
        if (stage is Stage.Scanning or Stage.Cleaning) StartTimer();
    }

    // ----- 扫描/清理进度 → 滚动列表 -----
    void StartTimer()
    {
        // One timer is reused; removing Tick before adding it keeps a single handler even though
        // both Go and the Loaded handler call StartTimer.
        _timer ??= _frame.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(110);
        _timer.Tick -= Tick;
        _timer.Tick += Tick;
        _timer.Start();
    }

    void Tick(DispatcherQueueTimer sender, object args)
    {
        if (_released) return;
        // Appends only relay rows beyond _rowsShown, so each row is added once; e.g. 25 rows in
        // the relay with 20 shown adds rows 20–24 and leaves _rowsShown at 25.
        if (_current == Stage.Scanning && _scanList != null)
        {
            foreach (var progress in _relay.RowsFrom(_rowsShown))
            {
                _scanList.Add(progress.Kind ?? "", progress.Path, progress.Detail);
                _rowsShown++;
            }
            _scanList.SetCurrent(_relay.CurrentPath);
            // Footer pairs the number of rows shown with the relay's found count.
            _scanList.SetFooter(_rowsShown, _relay.Found);
        }
        else if (_current == Stage.Cleaning)
        {
            // During cleaning the whole relay goes to the results table, which renders progress on
            // its own rows.
            _table?.UpdateCleaning(_relay);
        }
    }

    // ----- 顶部标题栏 -----
    bool HasItems => _report?.Groups.Any(group => group.Entries.Count > 0) ?? false;

    UIElement BuildTop()
    {
        // Category pages use the detail header at every stage.
        if (_category is not null) return CategoryTop(_category);
        // With BigWelcome the body carries the large title, so the header is just a plain top bar.
        if (_current == Stage.Welcome)
            return _spec.BigWelcome
                ? Kit.TopBar(_spec.Title, null)
                : Ui.PageHeader(_spec.Icon, _spec.Title, _spec.Subtitle, _spec.From, _spec.To, _illustration);

        // 右侧：重新开始（有结果或已完成时）。
        Button? rescan = null;
        if (_current is Stage.Results or Stage.Done)
        {
            rescan = Ui.Pill(Loc.L("重新开始"), "arrow.counterclockwise");
            // 回到欢迎页并清掉上次的结果；结果页会先确认。
            rescan.Click += async (_, _) =>
            {
                // Only leaving results asks first, and only when a XamlRoot exists to host the
                // dialog; from Done the restart is immediate.
                if (_current == Stage.Results && XamlRoot is { } root &&
                    !await Kit.ConfirmRestart(root)) return;
                Reset();
            };
        }
        return Kit.TopBar(_spec.Title, rescan);
    }

    // 分类详情页：返回按钮，有结果时再加重新扫描。
    UIElement CategoryTop(CategoryOptions category)
    {
        // Leaving mid-scan or mid-clean is blocked by disabling the back button.
        var busy = _current is Stage.Scanning or Stage.Cleaning;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var back = Ui.Pill(category.BackTitle, "chevron.left");
        back.IsEnabled = !busy;
        back.Click += async (_, _) =>
        {
            // Results with entries would be lost, so the user confirms; without a XamlRoot the
            // click does nothing rather than leaving unconfirmed.
            if (_current == Stage.Results && HasItems)
            {
                if (XamlRoot is not { } root) return;
                if (!await new ModalDialog(root, Loc.L("返回{0}？", category.BackTitle),
                        Loc.L("返回{0}", category.BackTitle), Ui.FlowKind.Primary,
                        null).Message(Loc.L("当前的扫描结果不会被保存，您需要再运行一次扫描以查找出相关项目。")).ShowAsync())
                    return;
            }
            category.OnBack();
        };
        row.Children.Add(back);
        if (_current == Stage.Results && HasItems)
        {
            var rescan = Ui.Pill(Loc.L("重新扫描"), "arrow.clockwise");
            rescan.Click += async (_, _) =>
            {
                // Unlike the generic restart, this goes straight into a new scan instead of back
                // to the welcome view.
                if (XamlRoot is { } root && !await Kit.ConfirmRestart(root)) return;
                ScanAsync();
            };
            row.Children.Add(rescan);
        }
        return Kit.TopBar(_spec.Title, row);
    }

    /// <summary>
    /// Clears report, result and table but keeps _message, so a pending status still appears on the
    /// welcome view.
    /// </summary>
    void Reset()
    {
        _report = null;
        _result = null;
        _table = null;
        Go(Stage.Welcome);
    }

    /// <summary>
    /// Results and Cleaning share one builder; Results() reuses the existing table when cleaning.
    /// Any other stage is Done.
    /// </summary>
    UIElement BuildStage() => _current switch
    {
        Stage.Welcome => Welcome(),
        Stage.Scanning => Scanning(),
        Stage.Results or Stage.Cleaning => Results(),
        _ => Done(),
    };

    // 详情页已有顶栏和操作按钮，欢迎区不重复。
    UIElement CategoryWelcome(CategoryOptions category)
    {
        var stack = Kit.Column(0);
        stack.Children.Add(Ui.IllustrationView(_illustration, 250, Ui.IllustrationMode.Idle));
        var title = Ui.Text(_spec.Title, 34, 1, Microsoft.UI.Text.FontWeights.Bold);
        title.FontFamily = Ui.Display;
        title.CharacterSpacing = -12;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(title);
        var intro = Ui.Text(_spec.Subtitle, 16, 0.82, wrap: true);
        intro.TextAlignment = TextAlignment.Left;
        intro.MaxWidth = 520;
        stack.Children.Add(Kit.Center(intro, new Thickness(0, 10, 0, 0)));
        // A message takes the place of the category note; Info shows as a pill, warnings and
        // errors as a notice.
        if (_message != null)
            stack.Children.Add(Kit.Center(_messageKind == Ui.NoticeKind.Info
                ? Kit.InfoPill(_message) : Ui.Notice(_message, _messageKind), new Thickness(0, 12, 0, 0)));
        else
        {
            var description = Ui.Text(category.Note, 12, 0.54, wrap: true);
            description.TextAlignment = TextAlignment.Left;
            description.MaxWidth = 520;
            stack.Children.Add(Kit.Center(description, new Thickness(0, 12, 0, 0)));
        }
        if (_spec.Extra is not null)
            stack.Children.Add(Kit.Center(_spec.Extra(SetMessage), new Thickness(0, 18, 0, 0)));
        var grid = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        grid.Children.Add(stack);
        return grid;
    }

    UIElement Welcome()
    {
        if (_category is not null) return CategoryWelcome(_category);
        var stack = Kit.Column(0);
        // The big welcome uses a 280 illustration, the normal one 230.
        var illustrationSize = _spec.BigWelcome ? 280.0 : 230.0;
        stack.Children.Add(Ui.IllustrationView(_illustration, illustrationSize, Ui.IllustrationMode.Idle));
        if (_spec.BigWelcome)
        {
            var title = Ui.Text(Loc.L("欢迎使用 RalvoLin"), 36, 1, Microsoft.UI.Text.FontWeights.Bold);
            title.FontFamily = Ui.Display;
            title.CharacterSpacing = -14;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(title);
            stack.Children.Add(Kit.Center(Ui.Text(_spec.Subtitle, 17, 0.82),
                new Thickness(0, 10, 0, 0)));
        }
        else
        {
            stack.Children.Add(Kit.Center(
                Ui.Text(Loc.L("点击下方的扫描，先看看有哪些内容可以清理。"), 15, 0.72),
                new Thickness(0, 6, 0, 0)));
        }
        if (_spec.Extra is not null)
            stack.Children.Add(Kit.Center(_spec.Extra(SetMessage), new Thickness(0, 20, 0, 0)));
        if (_message != null)
            stack.Children.Add(Kit.Center(_messageKind == Ui.NoticeKind.Info
                ? Kit.InfoPill(_message) : Ui.Notice(_message, _messageKind), new Thickness(0, 14, 0, 0)));

        var grid = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>
    /// Always stored as Info. Only the welcome view is redrawn immediately, and without Go, so the
    /// top bar and orb are left as they are; in other stages the text waits for the next view that
    /// reads it.
    /// </summary>
    void SetMessage(string message)
    {
        _message = message;
        _messageKind = Ui.NoticeKind.Info;
        if (_current == Stage.Welcome)
            _stage.Show(Welcome());
    }

    // 扫描中 / 有结果 / 清理中 共用的表格页：标题栏在滚动之外。
    static Grid TablePage(UIElement heading, FrameworkElement table)
    {
        // Row 0 sizes to the heading and row 1 takes the remaining height, so the heading keeps
        // its size while the table fills the rest.
        var grid = new Grid { Margin = new Thickness(28, 0, 28, 8) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(heading);
        // 表格最宽 820，其余随布局拉伸。
        table.MaxWidth = 820;
        table.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetRow(table, 1);
        grid.Children.Add(table);
        return grid;
    }

    UIElement Scanning()
    {
        // A new list with _rowsShown at 0 makes Tick replay the relay from its first row;
        // ScanAsync creates the new Relay before switching here.
        _scanList = new ScanListView();
        _rowsShown = 0;

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
        heading.Children.Add(Ui.IllustrationView(_illustration, 48, Ui.IllustrationMode.Working));
        var title = Ui.ShimmerText(_category?.ScanningTitle ?? Loc.L("正在扫描"), 26, Microsoft.UI.Text.FontWeights.Bold);
        title.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(title);
        return TablePage(heading, _scanList);
    }

    UIElement Empty(CategoryOptions category)
    {
        var stack = Kit.Column(0);
        stack.Children.Add(Ui.IllustrationView(_illustration, 250, Ui.IllustrationMode.Done));
        // View-only categories say nothing displayable was found rather than nothing cleanable.
        var title = Ui.Text(category.ViewOnlyTitle == null
            ? Loc.L("没有发现可清理的项目") : Loc.L("没有发现可显示的项目"), 26, 1, Microsoft.UI.Text.FontWeights.Bold);
        title.FontFamily = Ui.Display;
        title.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(Kit.Center(title));
        var hint = _message ?? category.EmptyHint;
        // _rowsShown still holds the finished scan's row count; e.g. 12 rows gives "checked 12
        // locations" followed by the hint, while 0 shows the hint alone.
        var detail = Ui.Text(_rowsShown > 0
            ? Loc.L("已检查 {0} 个位置。{1}", _rowsShown, hint)
            : hint, 13.5, 0.7, wrap: true);
        detail.TextAlignment = TextAlignment.Left;
        detail.MaxWidth = 520;
        stack.Children.Add(Kit.Center(detail, new Thickness(0, 8, 0, 0)));

        var grid = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        grid.Children.Add(stack);
        return grid;
    }

    UIElement Results()
    {
        // Assumes a stored report; Results and Cleaning are entered after a scan has set one.
        var report = _report!;
        // A category scan with no entries shows the empty view instead of a table.
        if (_category is { } category && !HasItems) return Empty(category);
        var table = new StackPanel { Spacing = 8, Margin = new Thickness(0, 2, 0, 12) };
        // 固定行高：清理中加入插图时标题行高度不变。
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center, Height = 44 };
        if (_current == Stage.Cleaning)
            heading.Children.Add(Ui.IllustrationView(_illustration, 44, Ui.IllustrationMode.Working));
        // Cleaning shows recycle-bin or delete wording; results show the view-only title or a
        // confirm-first title on category pages, and a plain summary elsewhere.
        var title = Ui.Text(_current == Stage.Cleaning
            ? (_category?.MovesToRecycleBin == true ? Loc.L("正在移到回收站…") : Loc.L("正在清理已选择的项目…"))
            : (_category is not null
                ? _category.ViewOnlyTitle ?? Loc.L("扫描完成，在选择清除前请手工确认。")
                : Loc.L("扫描完成，以下是可清理的项目。")),
            27, 1, Microsoft.UI.Text.FontWeights.Bold);
        title.FontFamily = Ui.Display;
        title.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(title);
        table.Children.Add(heading);
        // 管理员独享的系统级临时目录。授权后整理进同一张表一并清理，
        // 全程只有这一步弹 UAC，RalvoLin 其余部分保持普通权限。
        if (_current == Stage.Results && _spec.Authorize is not null)
        {
            var pending = AdminClean.CountPending(report);
            if (pending > 0)
                table.Children.Add(Kit.Center(AuthorizeButton(pending)));
        }
        if (_message != null && _current == Stage.Results)
            table.Children.Add(Ui.Notice(_message, _messageKind));
        if (_category?.ResultsWarning is { } warning && _current == Stage.Results)
            table.Children.Add(WarningBanner(warning));
        // An element can have just one parent, so while cleaning the kept table is detached from
        // its old page before being placed in the new one; in every other case a fresh table is
        // built from the report.
        if (_current == Stage.Cleaning && _table != null)
            (_table.Parent as Panel)?.Children.Remove(_table);
        else
            _table = BuildTable(report);
        if (_current == Stage.Cleaning) _table.BeginCleaning();
        return TablePage(table, _table);
    }

    Button AuthorizeButton(int pending)
    {
        var button = Ui.Pill(Loc.L("授权后加入 {0} 个系统位置", pending), "lock");
        button.Click += async (_, _) =>
        {
            // Report or delegate may be gone if the page was restarted or released before the
            // click.
            if (XamlRoot is not { } root || _report is null || _spec.Authorize is null) return;
            if (!await new ModalDialog(root, Loc.L("需要管理员权限"), Loc.L("继续授权"), Ui.FlowKind.Primary,
                    null).Message(Loc.L("有 {0} 个系统位置（如系统临时文件、系统错误报告）需要管理员权限才能扫描和清理。", pending))
                    .Message(Loc.L("点击“继续授权”后，Windows 会弹出权限确认窗口。只有这一步会以管理员身份运行，RalvoLin 其余部分仍是普通权限。"))
                    .ShowAsync())
                return;
            // Disabled while authorization runs so a second click cannot start another request.
            button.IsEnabled = false;
            List<AdminItem>? items = null;
            // Only IO, JSON and invalid-operation failures are swallowed, leaving items null,
            // which reads as "not authorized"; other exception types are not caught here.
            try { items = await _spec.Authorize(CancellationToken.None); }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidOperationException) { }
            // A restart or release while authorizing dropped the report, so there is nothing left
            // to merge into.
            if (_report is null) return;
            if (items is null)
            {
                _message = Loc.L("没有获得管理员授权，这些位置仍然跳过。");
                _messageKind = Ui.NoticeKind.Warning;
            }
            else
            {
                AdminClean.Merge(_report, items);
                // An empty merge leaves a note; otherwise the message is cleared and the merged
                // rows speak for themselves.
                _message = items.Count == 0 ? Loc.L("已授权，系统位置里没有需要清理的内容。") : null;
                _messageKind = Ui.NoticeKind.Info;
            }
            // Nulling the table forces Results() to build a new one that includes the merged
            // entries.
            _table = null;
            Go(Stage.Results, fade: false);
        };
        return button;
    }

    static Border WarningBanner(string text)
    {
        // Icon column sizes to the icon and the text column takes the rest, so long warnings wrap
        // beside a top-aligned icon.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Ui.Icon("exclamationmark.triangle", 12, Ui.Br(Ui.Gold), 2.4);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(icon);
        var label = Ui.Text(text, 12, 1, Microsoft.UI.Text.FontWeights.Medium, true);
        label.Foreground = Ui.Br(Ui.Gold);
        label.SetValue(Grid.ColumnProperty, 1);
        grid.Children.Add(label);
        return new Border
        {
            Background = Ui.Br(Ui.Gold, 0.12),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            // 警告横幅与清理表对齐。
            MaxWidth = 820,
            Child = grid,
        };
    }

    CleanListView BuildTable(ScanReport report)
    {
        // The flag passed in marks the list as belonging to a category page.
        var table = new CleanListView(report, _category is not null);
        table.Changed += () =>
        {
            // Captures this report rather than _report; the orb is enabled only while something is
            // selected, and the caption is blank at zero bytes.
            _orb.Enabled = report.SelectedBytes > 0;
            if (_caption != null) _caption.Text = report.SelectedBytes > 0 ? ByteText.Format(report.SelectedBytes) : "";
        };
        return table;
    }

    // 依赖/构建产物删除后，对应项目再跑开发命令会失败，需提示用户重新安装依赖。
    // 只统计删除成功的条目（失败的不会受影响）。
    string? Aftercare()
    {
        if (_report is null || _result is null) return null;
        var failed = _result.Failures.ToList();
        // Counts selected entries flagged Reinstall whose path does not prefix any failure path,
        // case-insensitively; e.g. a failure at C:\p\node_modules\x.js excludes the entry
        // C:\p\node_modules.
        var count = _report.Groups.SelectMany(group => group.Entries)
            .Count(entry => entry.Selected && entry.Reinstall &&
                !failed.Any(path => path.StartsWith(entry.Path, StringComparison.OrdinalIgnoreCase)));
        return count == 0 ? null
            : Loc.L("本次删除了 {0} 个项目产物；继续开发前请在对应项目重新安装依赖（如 npm install / pnpm install）才能运行。", count);
    }

    UIElement CategoryDone(CategoryOptions category)
    {
        // Done is reached only after CleanAsync stored a result.
        var result = _result!;
        var stack = new StackPanel { MaxWidth = 420, VerticalAlignment = VerticalAlignment.Center };
        var title = Ui.Text(Loc.L("清理完成"), 30, 1, Microsoft.UI.Text.FontWeights.Bold);
        title.FontFamily = Ui.Display;
        stack.Children.Add(title);
        // Recycle-bin cleaning reports items moved, noting space is freed only after emptying the
        // bin.
        var stats = Ui.Text(category.MovesToRecycleBin
            ? Loc.L("已将 {0} 项移到回收站（{1}），清空回收站后才会释放空间。", result.Deleted, ByteText.Format(result.FreedBytes))
            : Loc.L("已清理 {0} 项，释放 {1} 空间。", result.Deleted, ByteText.Format(result.FreedBytes)),
            16, 0.82, wrap: true);
        stats.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(stats);
        var tip = Aftercare();
        if (tip != null)
        {
            var note = Ui.Text(tip, 12.5, wrap: true);
            note.Foreground = Ui.Br(Ui.Gold);
            note.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(note);
        }
        // Any failure adds a gold warning suggesting a rescan.
        if (result.Failed > 0)
        {
            var warning = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Margin = new Thickness(0, 12, 0, 0) };
            warning.Children.Add(Ui.Icon("exclamationmark.triangle", 12, Ui.Br(Ui.Gold), 2.4));
            var label = Ui.Text(Loc.L("有 {0} 项未能清理，请重新扫描后再试。", result.Failed), 12.5);
            label.Foreground = Ui.Br(Ui.Gold);
            warning.Children.Add(label);
            stack.Children.Add(warning);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 26, 0, 0) };
        var backButton = Ui.FlowButton(Loc.L("返回{0}", category.BackTitle), "chevron.left", Ui.FlowKind.Secondary);
        backButton.Click += (_, _) => category.OnBack();
        var rescanButton = Ui.FlowButton(Loc.L("再扫描一次"), "arrow.clockwise", Ui.FlowKind.Primary);
        // Rescans directly from Done without returning to the welcome view.
        rescanButton.Click += (_, _) => ScanAsync();
        actions.Children.Add(backButton);
        actions.Children.Add(rescanButton);
        stack.Children.Add(actions);

        var column = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(Ui.IllustrationView(_illustration, 250, Ui.IllustrationMode.Done));
        column.Children.Add(stack);
        var grid = new Grid { Padding = new Thickness(28, 0, 28, 12) };
        grid.Children.Add(column);
        return grid;
    }

    UIElement Done()
    {
        if (_category is { } category) return CategoryDone(category);
        var result = _result!;
        var stack = Kit.Column(0);
        stack.Children.Add(Ui.IllustrationView(_illustration, 250, Ui.IllustrationMode.Done));
        // The title changes as soon as one item failed.
        var title = Ui.Text(result.Failed == 0 ? Loc.L("清理完成") : Loc.L("清理已完成，部分未成功"), 30, 1, Microsoft.UI.Text.FontWeights.Bold);
        title.FontFamily = Ui.Display;
        title.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(Kit.Center(title));
        stack.Children.Add(Kit.Center(Ui.Text(Loc.L("已释放 {0}，清理了 {1} 项", ByteText.Format(result.FreedBytes), result.Deleted), 16, 0.82),
            new Thickness(0, 8, 0, 0)));
        if (result.Failed > 0)
        {
            var note = Ui.Notice(Loc.L("{0} 项没能删除，可能正在被其他程序使用，或需要管理员权限。退出相关应用后重新扫描即可再试。", result.Failed), Ui.NoticeKind.Warning);
            note.MaxWidth = 520;
            stack.Children.Add(Kit.Center(note, new Thickness(0, 18, 0, 0)));
        }
        var grid = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        grid.Children.Add(stack);
        return grid;
    }

    // ----- 底部控件条 -----
    void BuildBar()
    {
        // Each stage sets the orb's label, phase and enabled state, and whether the bar shows it;
        // Done hides the orb entirely.
        switch (_current)
        {
            case Stage.Welcome:
                _orb.BusyActionable = false;
                _orb.Enabled = true;
                _orb.Set(Loc.L("扫描"), Ui.OrbPhase.Idle, 0);
                _bar.Set(null, null, true);  // 居中的球
                break;
            case Stage.Scanning:
                // Scanning is the only stage marked BusyActionable, matching OnOrb, where the busy
                // orb's only action is cancelling a scan.
                _orb.BusyActionable = true;
                _orb.Enabled = true;
                _orb.Set(Loc.L("停止"), Ui.OrbPhase.Indeterminate, 0);
                _bar.Set(null, null, true);
                break;
            case Stage.Results:
                // An empty category result turns the orb back into a scan button, which OnOrb
                // handles as a rescan.
                if (_category is not null && !HasItems)
                {
                    _orb.BusyActionable = false;
                    _orb.Enabled = true;
                    _orb.Set(Loc.L("扫描"), Ui.OrbPhase.Idle, 0);
                    _bar.Set(null, null, true);
                    break;
                }
                // View-only categories have nothing to clean, so there is no caption and the orb
                // is hidden.
                if (_category?.ViewOnlyTitle != null)
                {
                    _orb.BusyActionable = false;
                    _caption = null;
                    _bar.Set(null, null, false);
                    break;
                }
                _orb.BusyActionable = false;
                // Caption rebuilt with the current selection; the table's Changed handler keeps it
                // current afterwards.
                _caption = Ui.OrbCaption(_report?.SelectedBytes ?? 0);
                _orb.Set(_category?.MovesToRecycleBin == true ? Loc.L("移除") : Loc.L("清理"),
                    Ui.OrbPhase.Idle, 0);
                _orb.Enabled = (_report?.SelectedBytes ?? 0) > 0;
                // 球旁显示已选择的大小。
                _bar.Set(null, _caption, true);
                break;
            case Stage.Cleaning:
                _orb.BusyActionable = false;
                _orb.Enabled = true;
                _orb.Set(Loc.L("清理中"), Ui.OrbPhase.Indeterminate, 0);
                _bar.Set(null, null, true);
                break;
            default:
                _bar.Set(null, null, false);  // 完成：不显示球
                break;
        }
    }

    void OnOrb()
    {
        // Cleaning and Done have no case, so orb clicks in those stages do nothing.
        switch (_current)
        {
            case Stage.Welcome: _ = ScanAsync(); break;
            case Stage.Scanning: _cts?.Cancel(); break;
            // 分类页没有结果时，球用来重新扫描。
            case Stage.Results when _category is not null && !HasItems: _ = ScanAsync(); break;
            case Stage.Results: _ = CleanAsync(); break;
        }
    }

    bool RequireAccess(bool cleaning = false)
    {
        // 清理总要激活；"clean" 页以外的扫描也要激活。
        var prompt = (cleaning || _spec.Id != "clean")
            ? AppServices.ActivationPrompt() : null;
        if (prompt is null) return true;
        _message = prompt;
        _messageKind = Ui.NoticeKind.Warning;
        // The warning is shown by redrawing the results, or otherwise the welcome view; e.g. a
        // category rescan from Done without activation lands on Welcome.
        Go(_current == Stage.Results ? Stage.Results : Stage.Welcome, fade: true);
        return false;
    }

    // ----- 扫描 → 结果 -----
    async Task ScanAsync()
    {
        if (!RequireAccess()) return;
        // Clears the old status, cancels any previous scan, and gives this run its own token and
        // relay; nulling the table makes Results() build a fresh list.
        _message = null;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _relay = new Relay();
        _table = null;
        try
        {
            Go(Stage.Scanning);
            var report = await _spec.Scan(_relay, _cts.Token);
            // A release during the scan discards the report and leaves the views untouched.
            if (_released) return;
            _report = report;
            Go(Stage.Results, fade: false);
            NotifyScan();
        }
        catch (OperationCanceledException)
        {
            _message = Loc.L("已取消扫描");
            _messageKind = Ui.NoticeKind.Info;
            Go(Stage.Welcome);
        }
        catch (Exception)
        {
            _message = Loc.L("扫描没有完成，请稍后再试。");
            _messageKind = Ui.NoticeKind.Error;
            Go(Stage.Welcome);
        }
    }

    async Task<bool> ConfirmCategory(XamlRoot root, CategoryOptions category)
    {
        // Only selected entries are counted and listed in the dialog.
        var entries = _report!.Groups.SelectMany(group => group.Entries).Where(entry => entry.Selected).ToList();
        // Recycle-bin moves get a primary button; permanent deletes get a destructive one and may
        // use the category's own confirmation text.
        var dialog = category.MovesToRecycleBin
            ? new ModalDialog(root, Loc.L("移到回收站？"), Loc.L("移到回收站"), Ui.FlowKind.Primary,
                null).Message(Loc.L("将选中的 {0} 个文件移到回收站，清空回收站后才会释放空间。", entries.Count))
            : new ModalDialog(root, Loc.L("永久删除所选项目？"), Loc.L("永久删除"), Ui.FlowKind.Destructive,
                null).Message(category.ConfirmText?.Invoke(entries.Count)
                              ?? Loc.L("将永久删除选中的 {0} 个项目。此操作不可撤销。", entries.Count));
        var withReinstall = entries.Count(entry => entry.Reinstall);
        if (withReinstall > 0)
            dialog.Message(Loc.L("其中 {0} 个是项目的依赖或构建目录，删除后对应项目需重新安装依赖才能运行。", withReinstall));
        var risky = entries.Where(entry => entry.Risk != null).ToList();
        if (risky.Count > 0)
        {
            // At most three risky entries are named, the rest summarised; e.g. 5 risky entries
            // give three lines plus "2 more".
            var lines = string.Join("\n", risky.Take(3).Select(entry => Loc.L("· {0}：{1}", entry.Title ?? entry.Detail, entry.Risk)));
            var overflow = risky.Count > 3 ? $"\n{Loc.L("……另有 {0} 项", risky.Count - 3)}" : "";
            dialog.Message(Loc.L("以下项目删除后无法撤销：") + "\n" + lines + overflow);
        }
        return await dialog.ShowAsync();
    }

    // 系统通知：扫描完成 / 清理完成
    void NotifyScan()
    {
        if (_report is null) return;
        // Counts every entry not marked Skipped, selected or not, and sums their bytes for the
        // notification.
        var entries = _report.Groups.SelectMany(group => group.Entries).Where(entry => !entry.Skipped).ToList();
        var total = entries.Sum(entry => entry.Bytes);
        if (_category is null)
            JobNotifier.ScanReady(_spec.Id,
                entries.Count > 0 ? Loc.L("发现 {0} 项，约 {1}。可直接清理或打开查看。", entries.Count, ByteText.Format(total))
                                  : Loc.L("没有发现可清理的缓存。"),
                title: null);
        else
            JobNotifier.ScanReady(_spec.Id,
                entries.Count == 0 ? Loc.L("没有发现可清理的项目。")
                                   : Loc.L("发现 {0} 项，约 {1}。", entries.Count, ByteText.Format(total)),
                Loc.L("{0} · 扫描完成", _spec.Title));
    }

    void NotifyDone()
    {
        if (_result is null) return;
        // Generic pages send no title; category pages title the notice with the page title.
        if (_category is null)
            JobNotifier.JobDone(_spec.Id,
                Loc.L("已清理 {0} 项，释放 {1}。", _result.Deleted, ByteText.Format(_result.FreedBytes)), title: null);
        else
            JobNotifier.JobDone(_spec.Id,
                Loc.L("已处理 {0} 项，释放 {1}。", _result.Deleted, ByteText.Format(_result.FreedBytes)),
                Loc.L("{0} · 清理完成", _spec.Title));
    }

    async Task CleanAsync()
    {
        if (!RequireAccess(cleaning: true)) return;
        // Without a report or a XamlRoot for the dialog, nothing is cleaned.
        if (_report is not { } report || XamlRoot is not { } root) return;
        // Number of selected entries across all groups, shown in the generic confirmation.
        var count = report.Groups.Sum(group => group.Entries.Count(entry => entry.Selected));
        if (_category is { } category)
        {
            if (!await ConfirmCategory(root, category)) return;
        }
        else if (!await Ui.Confirm(root, Loc.L("清理所选项目？"),
            Loc.L("将清理选中的 {0} 个项目（{1}）。", count, ByteText.Format(report.SelectedBytes)),
            Loc.L("清理"), destructive: true)) return;
        _message = null;
        // The stage switches before the await so the table shows live progress from the new relay.
        _relay = new Relay();
        Go(Stage.Cleaning, fade: false);
        try
        {
            // The clean runs with CancellationToken.None, so neither the orb nor ReleaseIdle
            // interrupts it once started.
            _result = await _spec.Clean(report, _relay, CancellationToken.None);
            if (_released) return;
            Go(Stage.Done);
            NotifyDone();
        }
        catch (LicenseRequiredException)
        {
            _message = Loc.L("需要激活后才能清理。");
            _messageKind = Ui.NoticeKind.Warning;
            AppServices.ShowUnlock();
            Go(Stage.Results);
        }
        catch (Exception)
        {
            _message = Loc.L("清理没有完成，请稍后再试。");
            _messageKind = Ui.NoticeKind.Error;
            Go(Stage.Results);
        }
    }
}
