/*
 * Shows a disk-space breakdown page in three stages: a welcome screen with a scope picker, a
 * scanning screen, and a results view with an item list on the left and a pie chart with legend on
 * the right. ScanAsync loads a VolumeSnapshot for the chosen root, then Go(Stage.Results) builds
 * fresh host containers that RefreshAll fills. Later navigation, previews and per-folder refreshes
 * rebuild the list, nav bar, pie and legend inside those hosts. A dispatcher timer polls the
 * shared Relay every 110 ms while a scan or refresh runs, and a non-null _loadingPath blocks
 * navigation and previews until a refresh ends. Back and forward history are two path lists, and
 * ReleaseIdle, registered with PageMemory, drops all of this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using RalvoLin.Activation;
using RalvoLin.Engine;
using Windows.UI;

namespace RalvoLin;

/// <summary>
/// 磁盘空间分析页：左侧是当前文件夹的条目列表，右侧是饼图与图例。
/// 少数几个大文件/文件夹通常就占了绝大部分空间，饼图让它们一眼可见。
/// </summary>
sealed class SpaceLensPage
{
    readonly Ui.StageHost _host = new();
    readonly Ui.Orb _orb = new(Loc.L("分析"));
    readonly ContentControl _top = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly Window _window;
    readonly Grid _frame;
    readonly Ui.OrbBarView _bar;
    /// <summary>
    /// Holds the chosen scan scope; ScanRoot, CanStart, ScanTitle, the footer and the welcome
    /// picker all read it, so the page keeps no separate copy of the root.
    /// </summary>
    readonly ScopePicker _scope = new();

    string ScanRoot => _scope.Root;
    bool CanStart => _scope.CanStart;
    /// <summary>
    /// Home and Folder scopes get their own heading, and any other scope falls through to the
    /// whole-disk text.
    /// </summary>
    string ScanTitle => _scope.Scope == ScopeKind.Home ? Loc.L("正在分析用户文件夹…")
        : _scope.Scope == ScopeKind.Folder ? Loc.L("正在分析所选文件夹…")
        : Loc.L("正在分析磁盘空间…");

    /// <summary>
    /// Called back by the picker built in Welcome: it clears any pending warning, rebuilds the
    /// welcome content without a fade so the picker reflects the new choice, and re-enables the orb
    /// only if the new scope can start.
    /// </summary>
    void ScopeChanged()
    {
        _message = null;
        _host.Show(Welcome(), fade: false);
        _orb.Enabled = CanStart;
    }

    enum Stage { Welcome, Scanning, Results }

    /// <summary>页面闲置时停止扫描并释放扫描结果与界面元素。</summary>
    void ReleaseIdle()
    {
        // The flag makes a second call a no-op; Go, Tick and the post-await checks in ScanAsync
        // and RefreshAsync also test it, so nothing is rebuilt after release.
        if (_released) return;
        _released = true;
        _cts?.Cancel();
        _timer?.Stop();
        _snapshots.Clear();
        _backStack.Clear();
        _forwardStack.Clear();
        _listing = null;
        _pieListing = null;
        _slices = new();
        _rows.Clear();
        _pie = null;
        // A new Relay replaces the old one, so the page no longer holds the cancelled scan's
        // relay.
        _relay = new Relay();
        _host.Content = null;
        _listHost.Children.Clear();
        _pieHost.Children.Clear();
    }

    Stage _current = Stage.Welcome;
    string? _message;

    /// <summary>
    /// Ordered list of loaded snapshots; ListFor takes the first one that can list a path, and
    /// RefreshAsync inserts folder rescans at index 0 so they win over the older root scan.
    /// </summary>
    readonly List<VolumeSnapshot> _snapshots = new();
    string _rootPath = "";
    string _rootName = "";
    string _currentPath = "";
    /// <summary>
    /// Path of the highlighted list row, or null for no selection; UpdateRow and SelectedSliceId
    /// compare against it with Same.
    /// </summary>
    string? _selectedPath;
    /// <summary>
    /// Non-null while a subfolder is being previewed in the pie; it pairs with _pieListing, and
    /// CancelPreview clears both together with _previewLift.
    /// </summary>
    string? _pieFolder;
    /// <summary>
    /// Slice id highlighted inside a preview pie; SelectedSliceId consults it only while
    /// _pieListing is non-null.
    /// </summary>
    string? _previewLift;
    string? _hoveredSlice;
    /// <summary>
    /// Folder currently being re-scanned by RefreshAsync; while set, navigation, preview,
    /// breadcrumbs and pie-background taps are ignored or disabled.
    /// </summary>
    string? _loadingPath;
    readonly List<string> _backStack = new();
    readonly List<string> _forwardStack = new();
    SpaceListing? _listing;
    SpaceListing? _pieListing;
    List<PieSlice> _slices = new();
    /// <summary>
    /// Dot colour for each list row, keyed by item path case-insensitively and rebuilt from the
    /// current folder's slices on every RefreshPie.
    /// </summary>
    Dictionary<string, Color> _dotColors = new(StringComparer.OrdinalIgnoreCase);
    Relay _relay = new();
    CancellationTokenSource? _cts;
    DispatcherQueueTimer? _timer;
    bool _released;

    /// <summary>
    /// Maps each visible row's item path to its border and item; rebuilt by BuildList and used by
    /// UpdateRow, SyncSelection and the dot recolouring in RefreshPie.
    /// </summary>
    readonly Dictionary<string, (Border Box, SpaceItem Item)> _rows = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Chip> _chips = new();

    ContentControl _navHost = new();
    ContentControl _footerHost = new();
    ContentControl _pieHeader = new();
    Grid _pieHost = new();
    Grid _legendHost = new();
    StackPanel _listHost = new();
    TextBlock? _pathText;
    TextBlock? _countText;
    ScrollViewer? _listScroll;
    Grid? _overlay;
    TextBlock? _overlayTitle;
    TextBlock? _overlayCount;
    ContentControl _noticeHost = new();
    SpacePie? _pie;
    /// <summary>
    /// Folder the current SpacePie was built for; RefreshPie compares it with the target folder to
    /// decide whether a new pie is needed.
    /// </summary>
    string? _pieKey;
    string? _hoveredRow;
    /// <summary>
    /// Column count and slice signature of the last legend build; together they let BuildLegend
    /// skip rebuilding when neither changed.
    /// </summary>
    int _legendColumns;
    bool _legendQueued;
    double _legendWidth;
    string _legendSignature = "";

    /// <summary>标题只随语言变化。</summary>
    static string Title => Loc.L("磁盘分析");

    public SpaceLensPage(Window window)
    {
        _window = window;
        _bar = new Ui.OrbBarView(_orb);
        _frame = Kit.Shell(_top, _host, _bar);
        // Hands ReleaseIdle to PageMemory so the scan can be cancelled and the results dropped
        // when the page goes idle.
        PageMemory.Bind(_frame, ReleaseIdle);
        _orb.Clicked += OnOrb;
        // Stopping the timer on unload keeps Tick from firing while the frame is detached; the
        // Loaded handler below starts it again when needed.
        _frame.Unloaded += (_, _) => _timer?.Stop();
        // 页面移开再挂回时，若仍在扫描或重新计算，需要重新启动计时器。
        _frame.Loaded += (_, _) =>
        {
            // 首次挂载时显示欢迎页。
            if (_host.Content is null) { Go(Stage.Welcome); return; }
            // 只有扫描中或重新计算中才需要计时器。
            if (_current != Stage.Scanning && _overlay?.Visibility != Visibility.Visible) return;
            // A visible overlay means RefreshAsync is still running, which also needs progress
            // ticks.
            StartTimer();
        };
    }

    public UIElement Root => _frame;

    XamlRoot? XamlRoot => _frame.XamlRoot;

    // --------------------------------------------------------------------
    // 阶段
    // --------------------------------------------------------------------

    void Go(Stage stage)
    {
        if (_released) return;
        _current = stage;
        // The timer is stopped on every stage change and restarted at the end only for Scanning.
        _timer?.Stop();
        _top.Content = BuildTop();
        // Welcome and Scanning fade in, while the results view appears without a fade.
        _host.Show(_current switch
        {
            Stage.Welcome => Welcome(),
            Stage.Scanning => Scanning(),
            _ => BuildResults(),
        }, fade: _current != Stage.Results);
        BuildBar();
        // RefreshAll must run after BuildResults, because it fills the host containers that
        // BuildResults just created.
        if (_current == Stage.Results) RefreshAll();
        if (_current == Stage.Scanning) StartTimer();
    }

    /// <summary>只在扫描或重新计算时需要定时刷新进度；结果界面则保持静止。</summary>
    void StartTimer()
    {
        // The timer is created once and reused across scans and refreshes.
        _timer ??= _frame.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(110);
        // Removing the handler before adding it keeps exactly one Tick subscription, even though
        // StartTimer is called from Loaded, Go and RefreshAsync.
        _timer.Tick -= Tick;
        _timer.Tick += Tick;
        _timer.Start();
    }

    /// <summary>
    /// Reads the latest progress from the relay and does nothing until some has arrived; during a
    /// scan it updates path, file count and orb, and otherwise it updates the refresh overlay
    /// count.
    /// </summary>
    void Tick(DispatcherQueueTimer sender, object args)
    {
        if (_released) return;
        var progress = _relay.Latest;
        if (progress is null) return;

        if (_current == Stage.Scanning)
        {
            if (_pathText is not null) _pathText.Text = _relay.CurrentPath ?? progress.Path;
            if (_countText is not null) _countText.Text = Loc.L("{0} 个文件", progress.Found.ToString("N0"));
            _orb.Set(
                Loc.L("停止"),
                progress.Fraction.HasValue ? Ui.OrbPhase.Progress : Ui.OrbPhase.Indeterminate,
                Math.Max(0.03, progress.Fraction ?? 0));
        }
        else if (_overlayCount is not null)
        {
            _overlayCount.Text = Loc.L("已检查 {0} 项", _relay.Count);
        }
    }

    UIElement BuildTop()
    {
        // The welcome stage has an empty top bar; only the results stage adds the restart pill.
        if (_current == Stage.Welcome) return Kit.EmptyTop();
        Button? reset = null;
        if (_current == Stage.Results)
        {
            reset = Ui.Pill(Loc.L("重新开始"), "chevron.left");
            reset.Click += async (_, _) =>
            {
                // The confirmation is asked only when the frame has a XamlRoot; without one the
                // condition is false and Reset runs directly.
                if (XamlRoot is { } xaml && !await Kit.ConfirmRestart(xaml)) return;
                Reset();
            };
        }
        return Kit.TopBar(Title, reset);
    }

    void BuildBar()
    {
        switch (_current)
        {
            case Stage.Welcome:
                _orb.BusyActionable = false;
                _orb.Set(Loc.L("分析"), Ui.OrbPhase.Idle, 0);
                _orb.Enabled = CanStart;
                _bar.Set(null, null, true);
                break;
            case Stage.Scanning:
                _orb.BusyActionable = true;
                _orb.Enabled = true;
                _orb.Set(Loc.L("停止"), Ui.OrbPhase.Indeterminate, 0);
                // A new caption is created for each scan, and Tick writes the file count into it.
                _countText = Ui.OrbCaption(0);
                _countText.Text = "";
                _bar.Set(null, _countText, true);
                break;
            default:
                _bar.Set(null, null, false);
                break;
        }
    }

    void OnOrb()
    {
        switch (_current)
        {
            // The orb starts a scan on the welcome screen and cancels the token while scanning; in
            // the results stage it does nothing.
            case Stage.Welcome:
                _ = ScanAsync();
                break;
            case Stage.Scanning:
                // If the load observes the cancelled token and throws OperationCanceledException,
                // ScanAsync returns to the welcome screen without a message.
                _cts?.Cancel();
                break;
        }
    }

    /// <summary>
    /// Cancels any work, clears history, selection, preview and pie state, re-reads the scope
    /// through Refresh and returns to the welcome stage. Rows, chips and hosts are rebuilt later by
    /// BuildResults.
    /// </summary>
    void Reset()
    {
        _cts?.Cancel();
        _snapshots.Clear();
        _backStack.Clear();
        _forwardStack.Clear();
        _listing = null;
        _pieListing = null;
        _pieFolder = null;
        _selectedPath = null;
        _previewLift = null;
        _loadingPath = null;
        _message = null;
        _pie = null;
        _pieKey = null;
        _scope.Refresh();
        Go(Stage.Welcome);
    }

    // --------------------------------------------------------------------
    // 欢迎页 / 扫描页
    // --------------------------------------------------------------------

    UIElement Welcome()
    {
        // The copy column stacks the title, intro, two benefit rows, the scope picker and, when
        // _message is set, a warning line underneath.
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 430 };
        var title = Ui.Text(Title, 36, 1, weight: FontWeights.Bold);
        title.FontFamily = Ui.Display;
        title.CharacterSpacing = -14;
        copy.Children.Add(title);
        var intro = Ui.Text(Loc.L("对文件夹和文件进行视觉大小比较，方便快速清理。"),
            17, 0.78, wrap: true);
        intro.Margin = new(0, 10, 0, 0);
        copy.Children.Add(intro);
        copy.Children.Add(Benefit(Loc.L("即时尺寸概览"), Loc.L("浏览存储空间，同时查看什么内容占据最多空间。"), "chart.pie", 32));
        copy.Children.Add(Benefit(Loc.L("快速决策"), Loc.L("不浪费时间逐个检查文件夹的大小。"), "bolt.horizontal.circle", 26));

        // 扫描范围选择。
        var scope = _scope.Build(_window, ScopeChanged);
        scope.Margin = new(0, 34, 0, 0);
        copy.Children.Add(scope);
        if (_message is not null)
        {
            var message = Ui.Text(_message, 13, 1, wrap: true);
            message.Foreground = Ui.Br(Ui.Gold);
            message.Margin = new(0, 12, 0, 0);
            copy.Children.Add(message);
        }

        var row = new Grid { ColumnSpacing = 44, MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Padding = new(32, 0, 32, 40) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(copy);
        var illustration = Ui.IllustrationView("analyze", 270, Ui.IllustrationMode.Idle);
        Grid.SetColumn(illustration, 1);
        row.Children.Add(illustration);
        return row;
    }

    /// <summary>
    /// Lays out one benefit line as a fixed 40-wide icon column beside a title and detail stack;
    /// top is the margin above the row, so callers control spacing.
    /// </summary>
    static UIElement Benefit(string title, string detail, string icon, double top)
    {
        var row = new Grid { ColumnSpacing = 16, Margin = new(0, top, 0, 0) };
        row.ColumnDefinitions.Add(new() { Width = new(40) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var glyph = Ui.Icon(icon, 26, Ui.White(0.62), weight: 1.5);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(glyph);
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(Ui.Text(title, 17, 1, weight: FontWeights.Medium));
        text.Children.Add(Ui.Text(detail, 13.5, 0.66, wrap: true));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    UIElement Scanning()
    {
        var stack = Kit.Column();
        stack.Children.Add(Ui.IllustrationView("analyze", 290, Ui.IllustrationMode.Working));
        var heading = Ui.ShimmerText(ScanTitle, 27, FontWeights.Bold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new(0, 22, 0, 0);
        stack.Children.Add(heading);
        // Starts out showing the scan root; Tick then replaces it with the path currently being
        // read.
        _pathText = Ui.Text(ScanRoot ?? "", 13, 0.48);
        _pathText.FontFamily = new("Cascadia Mono, Consolas");
        _pathText.MaxWidth = 560;
        stack.Children.Add(Kit.Center(_pathText, new Thickness(0, 14, 0, 0)));
        var page = new Grid { Padding = new(32, 0, 32, 40) };
        page.Children.Add(stack);
        return page;
    }

    async Task ScanAsync()
    {
        var root = ScanRoot;
        // An empty root returns silently, so the orb click has no visible effect.
        if (string.IsNullOrEmpty(root)) return;
        // 所选文件夹可能在选定之后被移动或删除。
        if (_scope.ForgetMissingFolder())
        {
            _message = Loc.L("所选文件夹已不存在，请重新选择");
            Go(Stage.Welcome);
            return;
        }
        // 需要激活时，在欢迎页显示提示而不开始扫描。
        if (AppServices.ActivationPrompt() is { } prompt)
        {
            _message = prompt;
            Go(Stage.Welcome);
            return;
        }
        _message = null;
        // Any earlier token is cancelled before a new source and relay are created, so the old
        // work and the new scan never share a token.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _relay = new Relay();
        // The root name is captured before the stage changes, and the captured value is stored
        // once the scan succeeds.
        var rootName = _scope.RootName;
        Go(Stage.Scanning);

        try
        {
            // The second argument is true when the root is a drive root; the same test later
            // decides whether the slow-path warning applies.
            var snapshot = await VolumeSnapshot.LoadAsync(root, Protection.IsDriveRoot(root), _relay, _cts.Token);
            if (_released) return;   // 界面已回收，再把结果填进去只会占用内存。
            // A successful full scan replaces every earlier snapshot, including folder rescans,
            // and resets history, preview and selection to the new root.
            _snapshots.Clear();
            _snapshots.Add(snapshot);
            _backStack.Clear();
            _forwardStack.Clear();
            _rootPath = root;
            _rootName = rootName;
            _currentPath = root;
            _listing = snapshot.List(root);
            _pieListing = null;
            _pieFolder = null;
            _previewLift = null;
            _selectedPath = null;
            _loadingPath = null;
            _pie = null;
            _pieKey = null;
            // The warning is kept only when the snapshot took the slow path on a drive root; it
            // then appears as a notice in the results view.
            _message = snapshot.UsedSlowPath && Protection.IsDriveRoot(root)
                ? Loc.L("没有获得管理员授权，部分系统文件夹无法读取，结果可能不完整。请重新分析并允许授权。")
                : null;
            // Results are shown only after every field above is set, because RefreshAll reads
            // _listing, _rootPath and _rootName.
            Go(Stage.Results);
            JobNotifier.ScanReady("analyze",
                Loc.L("已分析 {0}（{1}）。", ByteText.Format(_listing?.TotalBytes ?? 0), rootName), null);
        }
        catch (OperationCanceledException)
        {
            Go(Stage.Welcome);
        }
        catch (Exception)
        {
            _message = Loc.L("没能分析这个位置，请稍后再试。");
            Go(Stage.Welcome);
        }
    }

    // --------------------------------------------------------------------
    // 结果
    // --------------------------------------------------------------------

    UIElement BuildResults()
    {
        // Every host is replaced with a new instance, and the legend caches are reset so that the
        // first BuildLegend after this always rebuilds.
        _rows.Clear();
        _chips.Clear();
        _legendColumns = 0;
        _legendSignature = "";
        _navHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _footerHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _pieHeader = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _pieHost = new();
        _legendHost = new() { RowSpacing = 6, ColumnSpacing = 8 };
        _listHost = new() { Spacing = 2, Padding = new(6) };
        _noticeHost = new();
        // Legend rebuilds follow the host's width through QueueLegend, which merges bursts of size
        // changes into one build.
        _legendHost.SizeChanged += (_, e) => QueueLegend(e.NewSize.Width);

        // 左侧：当前路径 + 列表。
        var gridRows = new Grid { RowSpacing = 10 };
        gridRows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        gridRows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        gridRows.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        gridRows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        gridRows.Children.Add(_navHost);
        Grid.SetRow(_noticeHost, 1);
        gridRows.Children.Add(_noticeHost);

        _listScroll = new() { Content = _listHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _overlayTitle = Ui.Text("", 14, weight: FontWeights.SemiBold);
        _overlayTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _overlayCount = Ui.Text("", 12, 0.6);
        _overlayCount.HorizontalAlignment = HorizontalAlignment.Center;
        var ring = new ProgressRing { Width = 36, Height = 36, IsActive = true, Foreground = Ui.White(0.9) };
        var overlay = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        overlay.Children.Add(ring);
        overlay.Children.Add(_overlayTitle);
        overlay.Children.Add(_overlayCount);
        // The overlay starts collapsed; UpdateLoading shows it and dims the list while a folder
        // refresh runs.
        _overlay = new() { Visibility = Visibility.Collapsed };
        _overlay.Children.Add(overlay);

        // The scroll viewer and the overlay share one grid cell, so the overlay is drawn centred
        // over the list.
        var listStack = new Grid();
        listStack.Children.Add(_listScroll);
        listStack.Children.Add(_overlay);
        var listCard = new Border { Background = Ui.Black(0.1), CornerRadius = new(16), Child = listStack };
        Grid.SetRow(listCard, 2);
        gridRows.Children.Add(listCard);

        Grid.SetRow(_footerHost, 3);
        gridRows.Children.Add(_footerHost);

        // 右侧：饼图 + 图例。
        var pieRows = new Grid { RowSpacing = 14, Padding = new(0, 4, 0, 0) };
        pieRows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        pieRows.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        pieRows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        pieRows.Children.Add(_pieHeader);
        Grid.SetRow(_pieHost, 1);
        pieRows.Children.Add(_pieHost);
        Grid.SetRow(_legendHost, 2);
        pieRows.Children.Add(_legendHost);

        var page = new Grid { ColumnSpacing = 20, Padding = new(22, 10, 22, 18) };
        page.ColumnDefinitions.Add(new() { Width = new(440) });
        page.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        page.Children.Add(gridRows);
        Grid.SetColumn(pieRows, 1);
        page.Children.Add(pieRows);
        page.SizeChanged += (_, e) =>
        {
            // 左侧列表宽度随页面宽度在 380 到 480 之间变化，其余留给饼图。
            var width = Math.Min(480, Math.Max(380, e.NewSize.Width * 0.48));
            // Changes under half a pixel are skipped so the column width isn't reassigned on every
            // small size change.
            if (Math.Abs(page.ColumnDefinitions[0].Width.Value - width) < 0.5) return;
            page.ColumnDefinitions[0].Width = new(width);
        };
        return page;
    }

    /// <summary>
    /// BuildList runs before RefreshPie so the rows exist when RefreshPie recolours their dots;
    /// SyncSelection then paints row highlights and chips without scrolling.
    /// </summary>
    void RefreshAll()
    {
        BuildNav();
        BuildFooter();
        BuildList();
        RefreshPie(force: true);
        SyncSelection(reveal: false);
        BuildNotice();
    }

    void BuildNotice()
    {
        _noticeHost.Content = _message is null ? null : Ui.Notice(_message, Ui.NoticeKind.Warning);
    }

    // --------------------------------------------------------------------
    // 导航条（返回/前进/路径面包屑）
    // --------------------------------------------------------------------

    Button NavButton(string icon, bool enabled, Action action)
    {
        var button = Ui.PlainButton(Ui.Icon(icon, 12, Ui.White(0.85), 2.6), new(6), Ui.White(0.1));
        button.Width = 26;
        button.Height = 24;
        // Buttons are disabled during a refresh, but opacity reflects only whether history exists,
        // so an available button stays fully opaque while it is disabled.
        button.IsEnabled = enabled && _loadingPath is null;
        button.Opacity = enabled ? 1 : 0.4;
        button.Click += (_, _) => action();
        return button;
    }

    void BuildNav()
    {
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Back and forward are enabled when their lists are non-empty, and the breadcrumb takes
        // the star column between them and the refresh button.
        row.Children.Add(NavButton("chevron.left", _backStack.Count > 0, GoBack));
        var forward = NavButton("chevron.right", _forwardStack.Count > 0, GoForward);
        Grid.SetColumn(forward, 1);
        row.Children.Add(forward);
        var crumb = Breadcrumb();
        Grid.SetColumn(crumb, 2);
        row.Children.Add(crumb);
        // 只重新扫描当前文件夹，不必从头分析整个范围。
        var refresh = Ui.FlowIconButton("arrow.clockwise", Loc.L("重新计算当前文件夹"));
        refresh.Width = 28;
        refresh.Height = 28;
        refresh.IsEnabled = _loadingPath is null;
        // Refresh starts RefreshAsync without awaiting it; RefreshAsync itself returns at once if
        // a refresh is already running.
        refresh.Click += (_, _) => _ = RefreshAsync();
        Grid.SetColumn(refresh, 3);
        row.Children.Add(refresh);
        _navHost.Content = row;
    }

    ScrollViewer Breadcrumb()
    {
        // The root crumb shows the root's icon and name, followed by one chevron and crumb for
        // each path part below the root.
        var parts = RelativeParts(_currentPath);
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Padding = new(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center };
        var rootCrumb = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        rootCrumb.Children.Add(ShellIcon.View(_rootPath, _rootName, 16));
        rootCrumb.Children.Add(Crumb(_rootName));
        strip.Children.Add(Clickable(rootCrumb, () => OpenBreadcrumb(_rootPath)));
        for (var i = 0; i < parts.Count; i++)
        {
            // Each crumb's target is computed into a fresh local before the lambda captures it.
            // Example: root "D:\" and current "D:\Data\Photos\Raw" give parts [Data, Photos, Raw],
            // and for i = 1 the target is "D:\Data\Photos".
            var target = PathOf(parts, i + 1);
            var chevron = Ui.Icon("chevron.right", 9, Ui.White(0.35), 2.8);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            strip.Children.Add(chevron);
            strip.Children.Add(Clickable(Crumb(parts[i]), () => OpenBreadcrumb(target)));
        }
        var scroll = new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalAlignment = VerticalAlignment.Center,
            // 重新计算期间禁用路径导航。
            IsEnabled = _loadingPath is null,
        };
        // Scrolling to ScrollableWidth on load and on each resize keeps the deepest crumb in view
        // when the path is wider than the strip.
        scroll.Loaded += (_, _) => scroll.ChangeView(scroll.ScrollableWidth, null, null, true);
        strip.SizeChanged += (_, _) => scroll.ChangeView(scroll.ScrollableWidth, null, null, true);
        return scroll;
    }

    static TextBlock Crumb(string text)
    {
        var block = Ui.Text(text, 12.5, 0.85, weight: FontWeights.Medium);
        block.VerticalAlignment = VerticalAlignment.Center;
        block.TextTrimming = TextTrimming.None;
        return block;
    }

    static Button Clickable(UIElement content, Action action)
    {
        var button = Ui.PlainButton(content, new(5), Ui.Br(Color.FromArgb(0, 0, 0, 0)),
            padding: new(2, 3, 2, 3));
        button.Click += (_, _) => action();
        return button;
    }

    // --------------------------------------------------------------------
    // 路径工具
    // --------------------------------------------------------------------

    static string Trim(string path) => path.Length <= 3 ? path : path.TrimEnd('\\');

    /// <summary>
    /// Null on either side compares unequal. Trim leaves paths of three characters or fewer
    /// untouched, so "C:\" keeps its backslash, and strips trailing backslashes from longer ones,
    /// so "C:\Data\" equals "c:\data".
    /// </summary>
    static bool Same(string? a, string? b) =>
        a is not null && b is not null && string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    List<string> RelativeParts(string path)
    {
        // Example: root "D:\" stays "D:\" after Trim, so the prefix is "D:\", and "D:\Data\Photos"
        // becomes "Data\Photos", which splits into [Data, Photos]. A path equal to the root yields
        // an empty list.
        var root = Trim(_rootPath);
        var trimmed = Trim(path);
        if (Same(root, trimmed)) return new();
        var prefix = root.EndsWith('\\') ? root : root + "\\";
        var relative = trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? trimmed[prefix.Length..] : trimmed;
        return relative.Split('\\', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Rebuilds a path from the first count parts: root "D:\" with [Data] gives "D:\Data", root
    /// "D:\Work" gives "D:\Work\Data", and a count of 0 gives the trimmed root.
    /// </summary>
    string PathOf(List<string> parts, int count) =>
        parts.Take(count).Aggregate(Trim(_rootPath),
            (path, part) => path.EndsWith('\\') ? path + part : path + "\\" + part);

    SpaceListing? ListFor(string path)
    {
        // The first snapshot that can list the path wins, so a newer folder rescan at the front
        // shadows the root scan; null means no snapshot covers the path, and Navigate then shows
        // an unreadable notice.
        foreach (var snapshot in _snapshots)
            if (snapshot.CanList(path)) return snapshot.List(path);
        return null;
    }

    // --------------------------------------------------------------------
    // 底栏（卷容量 / 扫描范围）
    // --------------------------------------------------------------------

    void BuildFooter()
    {
        // The volume layout is used only for whole-volume scopes that have volume data; every
        // other case shows the scan root path.
        if (_scope.Scope == ScopeKind.Volume && _scope.Volume is { } volume)
        {
            // 整盘扫描时显示卷的容量与已用空间。
            var column = new Grid { Padding = new(4, 0, 4, 0) };
            column.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            column.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var stack = new StackPanel { Spacing = 6 };
            stack.Children.Add(Ui.Text(Loc.L("{0}：{1}", volume.Name, ByteText.Format(volume.Capacity)),
                12.5, 0.9, weight: FontWeights.Medium));
            stack.Children.Add(ScopePicker.UsageBar(
                volume.Capacity > 0 ? (double)volume.Used / volume.Capacity : 0, 190));
            column.Children.Add(stack);
            var used = Ui.Text(Loc.L("已使用 {0}", ByteText.Format(volume.Used)),
                11.5, 0.55);
            used.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(used, 1);
            column.Children.Add(used);
            _footerHost.Content = column;
        }
        else
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new(4, 0, 4, 0) };
            row.Children.Add(Ui.Icon("folder", 12, Ui.White(0.6), 1.9));
            var scopeText = Ui.Text(Loc.L("扫描范围：{0}", _rootPath), 11.5, 0.55);
            scopeText.MaxWidth = 420;
            row.Children.Add(scopeText);
            _footerHost.Content = row;
        }
    }

    // --------------------------------------------------------------------
    // 左侧列表（逐行文件列表）
    // --------------------------------------------------------------------

    void BuildList()
    {
        // The row map is cleared together with the children so that UpdateRow and the dot
        // recolouring never touch rows that are no longer in the list.
        _rows.Clear();
        _listHost.Children.Clear();
        // A null listing is treated as an empty item list.
        foreach (var item in _listing?.Items ?? (IReadOnlyList<SpaceItem>)Array.Empty<SpaceItem>())
            _listHost.Children.Add(EntryRow(item));
        if (_listing is { Omitted: > 0 } listing)
        {
            var omitted = Ui.Text(Loc.L("另有 {0} 个较小项目", listing.Omitted), 11.5, 0.45);
            omitted.HorizontalAlignment = HorizontalAlignment.Center;
            omitted.Margin = new(0, 10, 0, 10);
            _listHost.Children.Add(omitted);
        }
        // The empty-folder text is suppressed while a refresh runs, because the overlay already
        // covers the list.
        if ((_listing?.Items.Count ?? 0) == 0 && _loadingPath is null)
        {
            var empty = Ui.Text(Loc.L("此文件夹为空"), 13, 0.5);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new(0, 60, 0, 0);
            _listHost.Children.Add(empty);
        }
        UpdateLoading();
        // 回到列表顶部。
        _listScroll?.ChangeView(0, 0, null, true);
    }

    void UpdateLoading()
    {
        if (_overlay is null || _listScroll is null) return;
        var busy = _loadingPath is not null;
        _overlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _listScroll.Opacity = busy ? 0.35 : 1;
        if (busy && _overlayTitle is not null)
        {
            // For a drive root such as "D:\", GetFileName returns an empty string, so the overlay
            // falls back to the full path.
            var name = Path.GetFileName(Trim(_loadingPath!));
            _overlayTitle.Text = Loc.L("正在计算“{0}”的大小…", name.Length > 0 ? name : _loadingPath!);
        }
    }

    Border EntryRow(SpaceItem item)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = new(8) });
        grid.ColumnDefinitions.Add(new() { Width = new(34) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(20) });

        var dot = new Border
        {
            Width = 8, Height = 8, CornerRadius = new(4), VerticalAlignment = VerticalAlignment.Center,
            Background = _dotColors.TryGetValue(item.Path, out var color) ? Ui.Br(color) : Ui.White(0.16),
        };
        grid.Children.Add(dot);

        // Synthetic items pass a null path, so the icon comes from the name and the folder or file
        // fallback rather than a real location.
        var glyph = ShellIcon.View(item.Synthetic ? null : item.Path, item.Name, 34, item.IsDirectory ? "folder" : "file");
        glyph.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(glyph, 1);
        grid.Children.Add(glyph);

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Ui.Text(item.Name, 13.5, 1, weight: FontWeights.Medium));
        texts.Children.Add(Ui.Text(Subtitle(item), 11, 0.55));
        Grid.SetColumn(texts, 2);
        grid.Children.Add(texts);

        var size = Ui.Number(ByteText.Format(item.Bytes), 12.5, Ui.White(0.88));
        size.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(size, 3);
        grid.Children.Add(size);

        // Only real folders get the open chevron, the double-tap to open and the Open menu entry;
        // synthetic items and files can only be previewed or revealed.
        if (item.IsDirectory && !item.Synthetic)
        {
            var open = Ui.PlainButton(Ui.Icon("chevron.right", 11, Ui.White(0.6), 2.6),
                new(6), Ui.Br(Color.FromArgb(0, 0, 0, 0)));
            open.Width = 20;
            open.Height = 28;
            ToolTipService.SetToolTip(open, Loc.L("打开文件夹"));
            // Marking the tap events handled keeps a press on the chevron from also previewing or
            // opening through the row's own handlers.
            open.Tapped += (_, e) => e.Handled = true;
            open.DoubleTapped += (_, e) => e.Handled = true;
            open.Click += (_, _) => Open(item.Path);
            Grid.SetColumn(open, 4);
            grid.Children.Add(open);
        }

        var box = new Border { Child = grid, Padding = new(10, 7, 10, 7), CornerRadius = new(10),
            Background = Ui.Br(Color.FromArgb(0, 0, 0, 0)) };
        // Rows are keyed by path, and a later item with the same path overwrites the earlier
        // entry.
        _rows[item.Path] = (box, item);

        box.PointerEntered += (_, _) => { _hoveredRow = item.Path; UpdateRow(item.Path); };
        box.PointerExited += (_, _) => { if (_hoveredRow == item.Path) _hoveredRow = null; UpdateRow(item.Path); };
        box.Tapped += (_, _) => Preview(item);
        box.DoubleTapped += (_, _) => { if (item.IsDirectory && !item.Synthetic) Open(item.Path); };

        var menu = new MenuFlyout();
        if (item.IsDirectory && !item.Synthetic)
        {
            var openItem = new MenuFlyoutItem { Text = Loc.L("打开") };
            openItem.Click += (_, _) => Open(item.Path);
            menu.Items.Add(openItem);
        }
        var reveal = new MenuFlyoutItem { Text = Loc.L("在文件资源管理器中显示") };
        reveal.Click += (_, _) => TableParts.Reveal(item.Path);
        menu.Items.Add(reveal);
        box.ContextFlyout = menu;
        // Paints the initial background, so a row rebuilt for the selected path is highlighted
        // right away.
        UpdateRow(item.Path);
        return box;
    }

    void UpdateRow(string path)
    {
        if (!_rows.TryGetValue(path, out var row)) return;
        var selected = Same(_selectedPath, path);
        var hovered = _hoveredRow == path;
        // Selection takes precedence over hover, and hover over the transparent default.
        row.Box.Background = selected ? Ui.Black(0.24) : hovered ? Ui.White(0.05) : Ui.Br(Color.FromArgb(0, 0, 0, 0));
    }

    static string Subtitle(SpaceItem item)
    {
        // Checks run in a fixed order: synthetic total, known folder directly under a drive root,
        // known folder directly under the home folder, item count for other folders, then the file
        // extension. Example: "report.pdf" gives "PDF", and "Makefile" gives the plain file label.
        if (item.Synthetic) return Loc.L("较小的文件合计");
        var parent = Path.GetDirectoryName(item.Path) ?? "";
        if (Protection.IsDriveRoot(parent) && RootDescriptions.TryGetValue(item.Name, out var known))
            return Loc.L(known);
        if (Same(parent, ScopePicker.Home) && HomeDescriptions.TryGetValue(item.Name, out var home))
            return Loc.L(home);
        if (item.IsDirectory) return Loc.L("{0} 项", item.ItemCount);
        var extension = Path.GetExtension(item.Name).TrimStart('.');
        return extension.Length > 0 ? Loc.L("{0} 文件", extension.ToUpperInvariant()) : Loc.L("文件");
    }

    // --------------------------------------------------------------------
    // 高亮 / 预览：不深入、不钻入
    // --------------------------------------------------------------------

    void Preview(SpaceItem item)
    {
        // Previews are ignored during a refresh so that the pie and list stay consistent with the
        // folder being recalculated.
        if (_loadingPath is not null) return;
        // Files just get selected; synthetic items clear the selection, because their path doesn't
        // belong to a real entry.
        if (!item.IsDirectory || item.Synthetic) { Select(item.Synthetic ? null : item.Path); return; }
        _selectedPath = item.Path;
        // Re-listing happens only when a different folder is previewed; tapping the same folder
        // again keeps its preview and any lifted slice.
        if (!Same(_pieFolder, item.Path))
        {
            var inner = ListFor(item.Path);
            // If no snapshot can list the folder, the preview is cancelled and the pie shows the
            // current folder while the row stays selected.
            if (inner is not null) { _pieListing = inner; _pieFolder = item.Path; _previewLift = null; }
            else CancelPreview();
        }
        RefreshPie(force: false);
        SyncSelection(reveal: true);
    }

    void CancelPreview()
    {
        _pieListing = null;
        _pieFolder = null;
        _previewLift = null;
    }

    void Select(string? path)
    {
        // Selecting anything ends a folder preview, so the pie returns to the current folder's
        // slices.
        CancelPreview();
        _selectedPath = path;
        RefreshPie(force: false);
        SyncSelection(reveal: true);
    }

    void Open(string path, string? select = null)
    {
        // Ignored during a refresh or when the target is already the current folder, so no
        // duplicate history entry is added.
        if (_loadingPath is not null || Same(path, _currentPath)) return;
        var previous = _currentPath;
        // History changes only after Navigate succeeds; a failed listing leaves both stacks
        // untouched, and a new branch clears the forward list.
        if (!Navigate(path, select)) return;
        _backStack.Add(previous);
        _forwardStack.Clear();
        BuildNav();
    }

    void OpenBreadcrumb(string path)
    {
        // Clicking the crumb of the folder already shown clears the selection instead of
        // navigating.
        if (Same(path, _currentPath))
        {
            PieBackground();
            return;
        }
        Open(path);
    }

    void GoBack()
    {
        if (_backStack.Count == 0 || _loadingPath is not null) return;
        var target = _backStack[^1];
        var previous = _currentPath;
        // The folder being left is passed as the selection, so after going back it is highlighted
        // and previewed in the pie.
        if (!Navigate(target, previous)) return;
        // 返回后在列表中选中刚才所在的文件夹。
        _backStack.RemoveAt(_backStack.Count - 1);
        _forwardStack.Add(previous);
        BuildNav();
    }

    void GoForward()
    {
        if (_forwardStack.Count == 0 || _loadingPath is not null) return;
        var target = _forwardStack[^1];
        var previous = _currentPath;
        if (!Navigate(target, null)) return;
        _forwardStack.RemoveAt(_forwardStack.Count - 1);
        _backStack.Add(previous);
        BuildNav();
    }

    bool Navigate(string path, string? select)
    {
        var listing = ListFor(path);
        // On failure the current path, listing and selection are kept and only the notice changes.
        if (listing is null)
        {
            _message = Loc.L("无法读取“{0}”", Path.GetFileName(Trim(path)));
            BuildNotice();
            return false;
        }
        _message = null;
        BuildNotice();
        _currentPath = path;
        _listing = listing;
        CancelPreview();
        // The selection is set before ShowListing so the new rows and pie are painted with it; a
        // real folder is then also previewed.
        _selectedPath = select;
        ShowListing();
        if (select is not null)
        {
            var item = listing.Items.FirstOrDefault(item => Same(item.Path, select));
            if (item is { IsDirectory: true, Synthetic: false }) Preview(item);
        }
        return true;
    }

    void ShowListing()
    {
        // RefreshPie runs first so that _dotColors already holds the new folder's colours when
        // BuildList creates the rows.
        RefreshPie(force: false);
        BuildList();
        SyncSelection(reveal: true);
        BuildNav();
    }

    /// <summary>重新扫描当前文件夹，用新快照替换它的结果；期间列表上显示进度。</summary>
    async Task RefreshAsync()
    {
        // Only one refresh runs at a time, because the busy path is also the lock.
        if (_loadingPath is not null) return;
        var path = _currentPath;
        _loadingPath = path;
        _message = null;
        // Cancels whatever token is current, which also stops a full scan if one is still running.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _relay = new Relay();
        UpdateLoading();
        BuildNav();
        BuildNotice();
        StartTimer();
        try
        {
            var folder = await VolumeSnapshot.LoadAsync(path, Protection.IsDriveRoot(path), _relay, _cts.Token);
            if (_released) return;
            // Rescanning the root makes every older snapshot redundant, so they are dropped;
            // otherwise the new snapshot goes to the front so ListFor prefers it for this folder
            // and everything below it.
            if (Same(path, _rootPath)) _snapshots.Clear();
            _snapshots.Insert(0, folder);
            _loadingPath = null;
            _listing = folder.List(path);
            // The selection is saved across CancelPreview, which doesn't touch it, and reassigned
            // so the highlighted row survives the rebuild.
            var selected = _selectedPath;
            CancelPreview();
            _selectedPath = selected;
            RefreshPie(force: true);
            BuildList();
            SyncSelection(reveal: false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            _loadingPath = null;
            _message = Loc.L("无法读取“{0}”", Path.GetFileName(Trim(path)));
            UpdateLoading();
            BuildNotice();
        }
        finally
        {
            // The finally block runs on success, on failure and on the early return after release:
            // it clears the busy path, stops the progress timer and re-enables navigation.
            _loadingPath = null;
            _timer?.Stop();
            UpdateLoading();
            BuildNav();
        }
    }

    // --------------------------------------------------------------------
    // 右侧饼图 / 图例
    // --------------------------------------------------------------------

    string? SelectedSliceId()
    {
        // During a preview, only the lifted slice counts; otherwise the selected path is matched
        // against each slice's path list, because one slice can group several items.
        if (_pieListing is not null) return _previewLift;
        if (_selectedPath is null) return null;
        foreach (var slice in _slices)
            if (slice.Paths.Any(path => Same(path, _selectedPath))) return slice.Id;
        return null;
    }

    void RefreshPie(bool force)
    {
        // The pie shows the preview folder when there is one, but row dot colours are always taken
        // from the current folder, because the rows belong to that folder.
        var listing = _pieListing ?? _listing;
        _slices = PieSlice.Build(listing?.Items ?? Array.Empty<SpaceItem>());

        _dotColors = new(StringComparer.OrdinalIgnoreCase);
        foreach (var slice in PieSlice.Build(_listing?.Items ?? Array.Empty<SpaceItem>()))
            foreach (var path in slice.Paths) _dotColors[path] = slice.Color;
        foreach (var (path, row) in _rows)
        {
            if (row.Box.Child is not Grid grid || grid.Children.Count == 0 || grid.Children[0] is not Border dot) continue;
            dot.Background = _dotColors.TryGetValue(path, out var color) ? Ui.Br(color) : Ui.White(0.16);
        }

        var key = _pieFolder ?? _currentPath;
        // A new pie is built when forced, when none exists, when the target folder changed or when
        // there are no slices; otherwise the existing pie is kept, and SyncSelection updates its
        // selection.
        if (force || _pie is null || !string.Equals(key, _pieKey, StringComparison.OrdinalIgnoreCase) || _slices.Count == 0)
        {
            _pieKey = key;
            BuildPie();
        }
        BuildPieHeader();
        // The legend is rebuilt with the host's current width; a zero width before the first
        // layout makes BuildLegend wait for SizeChanged.
        BuildLegend(_legendHost.ActualWidth);
    }

    void BuildPie()
    {
        _pieHost.Children.Clear();
        _pie = null;
        // Hover is cleared because the old pie, which reported it, is being discarded.
        _hoveredSlice = null;
        if (_slices.Count == 0)
        {
            // A transparent background is set so taps on the empty area still reach PieBackground.
            var placeholder = new Grid { Background = Ui.Br(Color.FromArgb(0, 0, 0, 0)) };
            placeholder.Tapped += (_, _) => PieBackground();
            var message = new TextBlock
            {
                Text = _loadingPath is not null ? "" : Loc.L("没有可显示的内容"),
                FontSize = 14,
                Foreground = Ui.White(0.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            placeholder.Children.Add(message);
            _pieHost.Children.Add(placeholder);
            return;
        }
        var pie = new SpacePie(_slices, SelectedSliceId());
        pie.HoverChanged += id => { _hoveredSlice = id; UpdateChips(); };
        pie.Activated += ActivateSlice;
        pie.BackgroundTapped += PieBackground;
        _pie = pie;
        _pieHost.Children.Add(pie);
    }

    void BuildPieHeader()
    {
        var path = _pieFolder ?? _currentPath;
        // The root uses its scan name; a drive root path yields an empty file name, so the full
        // path is used instead.
        var title = Same(path, _rootPath) ? _rootName : Path.GetFileName(Trim(path));
        if (string.IsNullOrEmpty(title)) title = path;
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(ShellIcon.View(path, title, 20));
        var name = Ui.Text(title, 16, 1, weight: FontWeights.SemiBold);
        name.MaxWidth = 300;
        name.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(name);
        if ((_pieListing ?? _listing) is { } listing)
        {
            var size = Ui.Number(ByteText.Format(listing.TotalBytes), 13, Ui.White(0.6), FontWeights.Medium);
            size.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(size);
        }
        ToolTipService.SetToolTip(stack, path);
        _pieHeader.Content = stack;
    }

    /// <summary>点击饼图空白处取消选择；重新计算期间忽略。</summary>
    void PieBackground()
    {
        if (_loadingPath is not null) return;
        _previewLift = null;
        Select(null);
    }

    void ActivateSlice(PieSlice slice)
    {
        // 预览子文件夹时，激活扇区会进入该文件夹并选中对应条目。
        if (_pieListing is not null && _pieFolder is not null)
        {
            _hoveredSlice = null;
            if (slice.Item is { IsDirectory: true, Synthetic: false } folder) Open(folder.Path);
            else Open(_pieFolder, slice.Item?.Path ?? slice.Paths.FirstOrDefault());
            return;
        }
        // Outside a preview, a real folder opens, a single item is selected (or the selection
        // cleared if it's synthetic), and a grouped slice selects its first path.
        if (slice.Item is { IsDirectory: true, Synthetic: false } item) { _hoveredSlice = null; Open(item.Path); return; }
        if (slice.Item is { } single) { Select(single.Synthetic ? null : single.Path); return; }
        Select(slice.Paths.FirstOrDefault());
    }

    void Lift(PieSlice slice)
    {
        if (_pieListing is not null)
        {
            // 预览中的扇区只做高亮切换。
            _previewLift = _previewLift == slice.Id ? null : slice.Id;
            SyncSelection(reveal: false);
            return;
        }
        // Tapping the chip of the slice that is already selected clears the selection; any other
        // chip selects its item or the first path of the group.
        Select(slice.Id == SelectedSliceId() ? null : slice.Item?.Path ?? slice.Paths.FirstOrDefault());
    }

    void SyncSelection(bool reveal)
    {
        // Every row is repainted from a copy of the keys; a reveal scrolls the selected row to
        // mid-height with animation.
        foreach (var path in _rows.Keys.ToList()) UpdateRow(path);
        if (_pie is not null) _pie.SelectedId = SelectedSliceId();
        UpdateChips();
        if (reveal && _selectedPath is not null && _rows.TryGetValue(_selectedPath, out var row))
            row.Box.StartBringIntoView(new() { VerticalAlignmentRatio = 0.5, AnimationDesired = true });
    }

    void QueueLegend(double width)
    {
        _legendWidth = width;
        // Several size changes before the queued callback runs collapse into one low-priority
        // build that uses the latest width.
        if (_legendQueued) return;
        _legendQueued = true;
        _legendHost.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _legendQueued = false;
            BuildLegend(_legendWidth);
        });
    }

    void BuildLegend(double width)
    {
        if (_slices.Count == 0)
        {
            _legendHost.Children.Clear();
            _legendHost.ColumnDefinitions.Clear();
            _legendHost.RowDefinitions.Clear();
            _chips.Clear();
            _legendSignature = "";
            return;
        }
        if (width <= 0) return;   // 首次布局前还没有宽度，等 SizeChanged 再建。
        // Each column needs about 168 pixels, with 8 of spacing credited back: a width of 500
        // gives 508 / 168, or 3 columns, and a width of 160 still gives 1.
        var columns = Math.Max(1, (int)((width + 8) / 168));
        // The signature joins slice ids and sizes, so the legend is rebuilt only when the column
        // count or the slice contents change.
        var signature = string.Join('|', _slices.Select(slice => $"{slice.Id}:{slice.Size}"));
        if (columns == _legendColumns && signature == _legendSignature) return;
        _legendColumns = columns;
        _legendSignature = signature;

        _legendHost.Children.Clear();
        _legendHost.ColumnDefinitions.Clear();
        _legendHost.RowDefinitions.Clear();
        _chips.Clear();
        for (var i = 0; i < columns; i++)
            _legendHost.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Rows are the ceiling of slices over columns: 7 slices in 3 columns give 3 rows, and
        // slice 4 lands in column 1, row 1.
        var rows = (_slices.Count + columns - 1) / columns;
        for (var i = 0; i < rows; i++)
            _legendHost.RowDefinitions.Add(new() { Height = GridLength.Auto });

        for (var i = 0; i < _slices.Count; i++)
        {
            var chip = BuildChip(_slices[i]);
            Grid.SetColumn(chip.Box, i % columns);
            Grid.SetRow(chip.Box, i / columns);
            _legendHost.Children.Add(chip.Box);
            _chips[_slices[i].Id] = chip;
        }
        UpdateChips();
    }

    Chip BuildChip(PieSlice slice)
    {
        var grid = new Grid { ColumnSpacing = 7 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        grid.Children.Add(new Border
        {
            Width = 9, Height = 9, CornerRadius = new(4.5), Background = Ui.Br(slice.Color),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var name = Ui.Text(slice.Title, 11.5, 0.9, weight: FontWeights.Medium);
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        // 大小始终完整显示，不截断。
        var size = Ui.Text(ByteText.Format(slice.Size), 11.5, 0.6,
            weight: FontWeights.Medium);
        size.TextTrimming = TextTrimming.None;
        size.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(size, 2);
        grid.Children.Add(size);

        var box = new Border
        {
            Child = grid,
            Padding = new(9, 5, 9, 5),
            CornerRadius = new(8),
            BorderThickness = new(1),
            BorderBrush = Ui.Br(Color.FromArgb(0, 0, 0, 0)),
            Background = Ui.White(0.05),
        };
        // The transform is centred so the hover scale grows the chip from its middle.
        var lift = Ui.Transform(box, 0.5, 0.5);
        ToolTipService.SetToolTip(box, slice.Title);

        // Chip hover is mirrored onto the pie's hovered slice, and the pie only loses that hover
        // if it still points at this chip.
        box.PointerEntered += (_, _) => { _hoveredSlice = slice.Id; if (_pie is not null) _pie.HoveredId = slice.Id; UpdateChips(); };
        box.PointerExited += (_, _) =>
        {
            if (_hoveredSlice == slice.Id) _hoveredSlice = null;
            if (_pie is not null && _pie.HoveredId == slice.Id) _pie.HoveredId = null;
            UpdateChips();
        };
        // Tapping a chip toggles its slice's selection through Lift instead of opening anything.
        box.Tapped += (_, _) => Lift(slice);

        return new() { Box = box, Slice = slice, Transform = lift };
    }

    void UpdateChips()
    {
        var selected = SelectedSliceId();
        foreach (var chip in _chips.Values)
        {
            var on = chip.Slice.Id == selected;
            var hot = chip.Slice.Id == _hoveredSlice;
            // A selected chip gets a tinted background, and a hovered chip gets a lighter
            // background plus a border in its slice colour.
            chip.Box.Background = on ? Ui.Br(chip.Slice.Color, 0.28) : Ui.White(hot ? 0.1 : 0.05);
            chip.Box.BorderBrush = hot ? Ui.Br(chip.Slice.Color, 0.72) : Ui.Br(Color.FromArgb(0, 0, 0, 0));
            // The scale animation starts only when the hover state actually changes, so repeated
            // UpdateChips calls don't restart it.
            if (hot != chip.Hovered)
            {
                chip.Hovered = hot;
                var easing = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 };
                Ui.Animate(chip.Transform, "ScaleX", null, hot ? 1.025 : 1, 240, easing);
                Ui.Animate(chip.Transform, "ScaleY", null, hot ? 1.025 : 1, 240, easing);
            }
        }
    }

    /// <summary>
    /// Keys are matched case-insensitively against names of folders directly under a drive root;
    /// Subtitle passes the value through Loc.L before showing it.
    /// </summary>
    static readonly Dictionary<string, string> RootDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Users"] = "此电脑的用户帐户",
        ["Windows"] = "Windows 系统文件",
        ["Program Files"] = "已安装的应用程序",
        ["Program Files (x86)"] = "已安装的 32 位应用程序",
        ["ProgramData"] = "应用共享数据",
    };

    /// <summary>
    /// Used for folders directly under ScopePicker.Home, matched case-insensitively by name.
    /// </summary>
    static readonly Dictionary<string, string> HomeDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AppData"] = "应用数据、缓存和设置",
        ["Desktop"] = "桌面上的文件",
        ["Documents"] = "您的文档",
        ["Downloads"] = "下载的文件",
        ["Videos"] = "视频",
        ["Music"] = "音乐",
        ["Pictures"] = "图片",
        ["OneDrive"] = "OneDrive 同步文件夹",
    };

    /// <summary>图例中的一项，对应饼图上的一个扇区。</summary>
    sealed class Chip
    {
        public required Border Box;
        public required PieSlice Slice;
        public required CompositeTransform Transform;
        /// <summary>
        /// Remembers the last hover state that was animated, so UpdateChips can tell when the scale
        /// needs to change.
        /// </summary>
        public bool Hovered;
    }
}
