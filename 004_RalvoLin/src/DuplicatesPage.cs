/*
 * Runs a scan, review and removal flow for files whose content is identical, moving through the
 * Stage values from Welcome to Done. A scan loads a volume snapshot and then runs DuplicateFinder
 * on a background task; both steps post progress into _relay and _compare, which a 110 ms UI timer
 * reads to drive the orb and the status text. Results are held in _groups, indexed by Reindex into
 * _byId and _files, and the user's choice is a set of copy paths in _selected. Rows register
 * repaint callbacks in _applyGroup and _applyCopy so that a selection or focus change repaints
 * only the rows it touches. RemoveAsync deletes the chosen copies through FileReview.Remove,
 * prunes the groups and reindexes, and ReleaseIdle drops everything and makes later navigation and
 * ticks return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using RalvoLin.Engine;

namespace RalvoLin;

/// Finds files whose content is identical and removes the copies the user picks,
/// so that one copy of each file can be kept.
sealed class DuplicatesPage
{
    static string Title => Loc.L("重复文件");
    /// <summary>
    /// Index order matches the _sort values read by Arrange: 0 keeps the order DuplicateFinder
    /// returned, 1 sorts by name and 2 sorts by copy count.
    /// </summary>
    static string[] SortTitles => new[] { Loc.L("可释放大小"), Loc.L("名称"), Loc.L("副本数") };
    /// <summary>
    /// A fully transparent brush rather than no brush, so rows still take pointer events over their
    /// empty areas.
    /// </summary>
    static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);

    readonly Window _window;
    readonly Grid _frame;
    readonly Ui.StageHost _host = new();
    readonly Ui.Orb _orb = new(Loc.L("扫描"));
    readonly Ui.OrbBarView _bar;
    readonly ContentControl _top = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly ScopePicker _scope = new();

    /// <summary>
    /// Replaced as a whole rather than edited in place, and every replacement is followed by
    /// Reindex so that the lookup dictionaries agree with it.
    /// </summary>
    List<DuplicateGroup> _groups = new();
    /// <summary>
    /// Paths of the copies chosen for removal, compared ignoring case the same way _files keys
    /// them.
    /// </summary>
    readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    // Mirrors _groups, rebuilt whenever it changes.  Every selection change asks these
    // the same questions, and at thousands of groups a scan per question is a freeze.
    readonly Dictionary<string, DuplicateGroup> _byId = new();
    /// <summary>
    /// Maps each copy's path to its owning group and size, so SelectedBytes, FullySelectedGroups
    /// and the copy-row click each resolve a path with one lookup.
    /// </summary>
    readonly Dictionary<string, (DuplicateGroup Group, long Size)> _files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sum of WastedBytes over all groups, not just the filtered ones, shown in the group column
    /// header.
    /// </summary>
    long _wasted;
    Stage _current;
    /// <summary>
    /// Null means no explicit focus; Focused then falls back to the first visible group.
    /// </summary>
    string? _focusedId;
    string _query = "";
    int _sort;
    RemoveMode _mode;
    /// <summary>
    /// Captured when a removal starts, so the Done page reports the mode that was actually used
    /// even if the menu changes later.
    /// </summary>
    RemoveMode _lastMode;
    /// <summary>
    /// Shown as gold text on the welcome page or as a notice on the results page; _messageKind
    /// styles only the notice.
    /// </summary>
    string? _message;
    Ui.NoticeKind _messageKind = Ui.NoticeKind.Warning;
    int _processedCount;
    long _processedBytes;
    long _workingBytes;
    int _workingCount;
    /// <summary>
    /// Written by the removal's progress callback off the UI thread and read by Tick, in
    /// thousandths of the job.
    /// </summary>
    volatile int _progressMilli;
    /// <summary>
    /// Switches Tick and the scanning title from the file search to the content comparison.
    /// </summary>
    volatile bool _comparing;
    /// <summary>
    /// One source per scan or removal; starting either cancels the previous one first.
    /// </summary>
    CancellationTokenSource? _cts;
    DispatcherQueueTimer? _timer;
    /// <summary>
    /// Replaced for each scan so that Tick never shows a path left over from an earlier scan.
    /// </summary>
    Relay _relay = new();
    readonly Sink _compare = new();
    /// <summary>
    /// Once set, Go and Tick return at once, and each await in ScanAsync and RemoveAsync is
    /// followed by a check so a released page is not filled again.
    /// </summary>
    bool _released;

    ContentControl _emptyHost = new();
    ContentControl _detailHost = new();
    /// <summary>
    /// Recreated by RefreshDetail, because the old host is already a child of the previous detail
    /// layout and a XAML element can have only one parent.
    /// </summary>
    ContentControl _noticeHost = new() { IsTabStop = false };
    TextBlock? _busyTitle, _pathText, _caption, _groupTitle, _groupWasted;
    ListView? _list;
    /// <summary>
    /// The filtered and sorted groups currently bound to _list.
    /// </summary>
    List<DuplicateGroup> _visible = new();

    /// <summary>Repaints a single row by its key instead of rebuilding the whole list.
    /// Building a row is a handful of allocations and one icon request; at thousands of
    /// rows that is what makes a selection change freeze the window.</summary>
    readonly Dictionary<string, Action> _applyGroup = new(StringComparer.Ordinal);
    /// <summary>
    /// Painters for the copy rows of the focused group's detail, keyed by path; cleared whenever
    /// the detail is rebuilt.
    /// </summary>
    readonly Dictionary<string, Action> _applyCopy = new(StringComparer.OrdinalIgnoreCase);

    public DuplicatesPage(Window window)
    {
        _window = window;
        _bar = new(_orb);
        _frame = Kit.Shell(_top, _host, _bar);
        PageMemory.Bind(_frame, ReleaseIdle);

        _orb.Clicked += OnOrb;
        // Only the timer stops; a scan or removal keeps running while the page is off screen.
        _frame.Unloaded += (_, _) => _timer?.Stop();
        _frame.Loaded += (_, _) =>
        {
            // The first load shows the welcome page; a return during a scan or removal restarts
            // the timer that Unloaded stopped, so progress resumes where the work now is.
            if (_host.Content is null) Go(Stage.Welcome);
            else if (_current is Stage.Scanning or Stage.Working) _timer?.Start();
        };
    }

    public UIElement Root => _frame;

    XamlRoot? XamlRoot => _frame.XamlRoot;

    void ReleaseIdle()
    {
        if (_released) return;
        _released = true;

        // Only a scan is cancelled here; a removal runs on, and its continuation stops at the
        // _released check.
        if (_current == Stage.Scanning) _cts?.Cancel();
        _timer?.Stop();

        _groups = new();
        _visible = new();
        _byId.Clear();
        _files.Clear();
        _selected.Clear();
        _applyGroup.Clear();
        _applyCopy.Clear();
        // Unbinding the list lets it drop its realized rows, whose closures hold groups and icons.
        if (_list is not null) _list.ItemsSource = null;
        _list = null;
        // A fresh relay and an empty comparison sink keep the last progress objects from being
        // held.
        _relay = new();
        _compare.Latest = null;

        _host.Content = null;
        _detailHost.Content = null;
    }

    // ------------------------------------------------------ shell -----
    //
    // Only the center and the bar change between pages; the blur and the window
    // behind it stay still.

    void Go(Stage stage)
    {
        // After ReleaseIdle has run this does nothing, so no stage is built on a released page.
        if (_released) return;
        _current = stage;
        // Stopped for every stage and restarted below only for the two busy stages, so a finished
        // job leaves no timer running.
        _timer?.Stop();
        _top.Content = BuildTop();
        _host.Show(stage switch
        {
            Stage.Welcome => Welcome(),
            Stage.Scanning => Scanning(),
            Stage.Results => Results(),
            Stage.Working => Working(),
            _ => Done(),
        }, stage != Stage.Results);
        BuildBar();
        if (stage is Stage.Scanning or Stage.Working)
        {
            // Created once, from the frame's dispatcher queue, so Tick always runs on the UI
            // thread.
            _timer ??= _frame.DispatcherQueue.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(110);
            // Removing the handler before adding it keeps exactly one subscription however many
            // times a busy stage is entered.
            _timer.Tick -= Tick;
            _timer.Tick += Tick;
            _timer.Start();
        }
    }

    /// <summary>
    /// Drives the orb off the very same values the text reports, so the brightening is
    /// bound to progress and can never promise one number while doing another.  Runs on
    /// the UI thread, whichever thread the work is on.
    /// </summary>
    void Tick(DispatcherQueueTimer? sender, object? args)
    {
        if (_released) return;

        if (_current == Stage.Working)
        {
            // For example, 500 thousandths fills the orb halfway; at 0 the floor of 0.02 keeps a
            // sliver visible so the orb does not look idle.
            _orb.Set(Loc.L("停止"), Ui.OrbPhase.Progress, Math.Max(0.02, _progressMilli / 1000.0));
            return;
        }

        if (_comparing)
        {
            // The title is changed once, at the switch from searching to comparing, not rewritten
            // on every tick.
            if (_busyTitle is not null && _busyTitle.Text != ComparingTitle) _busyTitle.Text = ComparingTitle;
            // Copied to a local because the worker can replace Latest between reads.
            if (_compare.Latest is not { } comparing) return;
            if (_pathText is not null) _pathText.Text = Ui.ShortPath(comparing.Path);
            if (_caption is not null)
                _caption.Text = comparing.WastedBytes > 0 ? ByteText.Format(comparing.WastedBytes) : "";
            // For example, 30 MB compared of 120 MB gives 0.25; the clamp holds it between 0.02
            // and 0.97, so the orb never looks finished before the results page appears.
            double fraction = comparing.TotalBytes > 0 ? (double)comparing.ComparedBytes / comparing.TotalBytes : 0;
            _orb.Set(Loc.L("停止"), Ui.OrbPhase.Progress, Math.Clamp(fraction, 0.02, 0.97));
            return;
        }

        if (_relay.Latest is null) return;
        if (_pathText is not null)
            _pathText.Text = Ui.ShortPath(_relay.CurrentPath ?? _relay.Latest.Path);
        _orb.Set(Loc.L("停止"), Ui.OrbPhase.Indeterminate, 0);
    }

    static string SearchingTitle => Loc.L("正在查找文件…");
    static string ComparingTitle => Loc.L("正在比较文件内容…");

    UIElement BuildTop()
    {
        switch (_current)
        {
            case Stage.Welcome:
                return Kit.EmptyTop();
            case Stage.Results:
                var back = Ui.Pill(Loc.L("返回"), "chevron.left");
                back.Click += async (_, _) =>
                {
                    // With a XamlRoot the user must confirm before the results are discarded;
                    // without one the reset happens at once.
                    if (XamlRoot is { } xaml && !await Kit.ConfirmRestart(xaml)) return;
                    Reset();
                };
                return Kit.TopBar(Title, back);
            case Stage.Done:
                var restart = Ui.Pill(Loc.L("重新开始"), "arrow.counterclockwise");
                // Unlike Back on the results page, restarting from Done asks for no confirmation.
                restart.Click += (_, _) => Reset();
                return Kit.TopBar(Title, restart);
            default:
                return Kit.TopBar(Title, null);
        }
    }

    void BuildBar()
    {
        switch (_current)
        {
            case Stage.Welcome:
                _orb.BusyActionable = false;
                _orb.Set(Loc.L("扫描"), Ui.OrbPhase.Idle, 0);
                // The scan can start only once the scope picker has a usable location.
                _orb.Enabled = _scope.CanStart;
                _bar.Set(null, null, true);
                break;
            case Stage.Scanning:
                _orb.BusyActionable = true;
                _orb.Enabled = true;
                _orb.Set(Loc.L("停止"), Ui.OrbPhase.Indeterminate, 0);
                _caption = Ui.OrbCaption(0);
                _bar.Set(null, _caption, true);
                break;
            case Stage.Results:
                _orb.BusyActionable = false;
                // The caption is rebuilt for each stage, and Tick and RefreshChrome write into
                // whichever caption is current.
                _caption = Ui.OrbCaption(SelectedBytes);
                _orb.Set(Loc.L("移除"), Ui.OrbPhase.Idle, 0);
                _orb.Enabled = _selected.Count > 0;
                // Choosing a mode rebuilds the bar so the menu shows the new choice.
                _bar.Set(FileReview.ModeMenu(_mode, mode => { _mode = mode; BuildBar(); }), _caption, true);
                break;
            case Stage.Working:
                _orb.BusyActionable = true;
                _orb.Enabled = true;
                _orb.Set(Loc.L("停止"), Ui.OrbPhase.Progress, 0.02);
                _bar.Set(null, null, true);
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
            // The tasks run without being awaited; ScanAsync and RemoveAsync catch their own
            // exceptions. The Done stage ignores the orb.
            case Stage.Welcome: _ = ScanAsync(); break;
            case Stage.Scanning:
            case Stage.Working: _cts?.Cancel(); break;
            case Stage.Results: _ = RemoveAsync(); break;
        }
    }

    void Reset()
    {
        // Cancels any running job before its results are thrown away; Reindex then empties the
        // lookups to match the empty group list.
        _cts?.Cancel();
        _groups = new();
        Reindex();
        _selected.Clear();
        _focusedId = null;
        _query = "";
        _message = null;
        _scope.Refresh();
        Go(Stage.Welcome);
    }

    // ---------------------------------------------------- welcome page ----

    UIElement Welcome()
    {
        var panel = FileReview.WelcomeText(Title, Loc.L("找出内容完全相同的文件，只留一份。"));
        panel.Children.Add(FileReview.Benefit(Loc.L("按内容比对"),
            Loc.L("逐字节比较文件内容，名称不同也能认出是同一份文件。"), "equal.square", 32));
        panel.Children.Add(FileReview.Benefit(Loc.L("按名称归组"),
            Loc.L("相同的文件归在一起，逐个查看位置后再决定保留哪份。"), "square.stack.3d.up", 26));

        // A scope change rebuilds only the welcome panel and the orb's enabled state, not the top
        // bar or bottom bar.
        var picker = _scope.Build(_window, () =>
        {
            _message = null;
            _host.Show(Welcome(), false);
            _orb.Enabled = _scope.CanStart;
        });
        picker.Margin = new Thickness(0, 34, 0, 0);
        panel.Children.Add(picker);

        // The notice states the floor below which DuplicateFinder compares no file.
        var threshold = Ui.Text(Loc.L("小于 {0} 的文件会跳过，不参与比对。", ByteText.Format(VolumeSnapshot.DuplicateCheckMinimum)),
            11.5, 0.5);
        threshold.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(threshold);

        // Messages left by an empty scan, a failure or a missing folder appear under the picker.
        if (_message is not null)
        {
            var message = Ui.Text(_message, 13, 1);
            message.Foreground = Ui.Br(Ui.Gold);
            message.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(message);
        }
        return FileReview.SideBySide(panel, Ui.IllustrationView(Ui.IllustrationKey("duplicates"), 270, Ui.IllustrationMode.Idle));
    }

    // ------------------------------------------- scanning / working -----

    UIElement Scanning()
    {
        // Keeps references to the title and detail text so Tick can update them in place rather
        // than rebuilding the page.
        var busy = FileReview.Busy("duplicates", _comparing ? ComparingTitle : SearchingTitle, _scope.Root ?? "",
            Loc.L("重复文件"));
        _busyTitle = busy.Title;
        _pathText = busy.Detail;
        return busy.Root;
    }

    UIElement Working() =>
        FileReview.Busy("duplicates", Loc.L("正在移除…"),
            Loc.L("{0} 个项目 · {1}", _workingCount, ByteText.Format(_workingBytes)), null).Root;

    async Task ScanAsync()
    {
        var root = _scope.Root;
        // Checks run in this order: a root must be chosen, the folder must still exist, and no
        // activation prompt may be pending; each failure returns to the welcome page without
        // touching the current job.
        if (string.IsNullOrEmpty(root)) return;
        if (_scope.ForgetMissingFolder())
        {
            _message = Loc.L("所选文件夹已不存在，请重新选择");
            Go(Stage.Welcome);
            return;
        }
        if (AppServices.ActivationPrompt() is { } prompt)
        {
            _message = prompt;
            _messageKind = Ui.NoticeKind.Warning;
            Go(Stage.Welcome);
            return;
        }

        _message = null;
        // Any earlier job is cancelled before the new token and fresh progress holders are made,
        // so late reports from it land in objects nothing reads.
        _cts?.Cancel();
        _cts = new();
        var token = _cts.Token;
        _relay = new();
        _compare.Latest = null;
        _comparing = false;
        Go(Stage.Scanning);

        try
        {
            // The snapshot load reports each path through _relay, which Tick reads while
            // _comparing is false.
            var snapshot = await VolumeSnapshot.LoadAsync(root, Protection.IsDriveRoot(root), _relay, token, false);
            if (_released) return;

            // Set before the comparison starts so the next tick switches the title and orb to
            // comparison progress.
            _comparing = true;
            // Runs on the thread pool and reports into _compare; the token cancels both the task
            // and the comparison.
            var groups = await Task.Run(() => DuplicateFinder.Find(snapshot, _compare, token), token);
            if (_released) return;

            // An empty result goes back to the welcome page with a message rather than to an empty
            // results page.
            if (groups.Count == 0)
            {
                _message = Loc.L("没有发现内容相同的文件。");
                Go(Stage.Welcome);
                JobNotifier.ScanReady("duplicates", _message, null);
                return;
            }

            _groups = groups;
            Reindex();
            _selected.Clear();
            // The first group is focused so the detail pane opens with content.
            _focusedId = groups[0].Id;
            _query = "";
            Go(Stage.Results);
            JobNotifier.ScanReady("duplicates",
                Loc.L("发现 {0} 组重复，可节省约 {1}。", groups.Count, ByteText.Format(groups.Sum(g => g.WastedBytes))),
                null);
        }
        catch (OperationCanceledException)
        {
            // A stop returns to the welcome page with no message; after ReleaseIdle, Go does
            // nothing here.
            Go(Stage.Welcome);
        }
        catch (Exception)
        {
            _message = Loc.L("没能查看这个位置，请稍后再试。");
            Go(Stage.Welcome);
        }
    }

    // ------------------------------------------------------- results -----

    void Reindex()
    {
        // Walks every group once. If one path appeared in two groups, the later group would own it
        // in _files.
        _byId.Clear();
        _files.Clear();
        _wasted = 0;
        foreach (var group in _groups)
        {
            _byId[group.Id] = group;
            foreach (var file in group.Files) _files[file.Path] = (group, file.Bytes);
            _wasted += group.WastedBytes;
        }
    }

    /// <summary>
    /// Recomputed on each call by summing over the selection; a path missing from _files counts as
    /// 0.
    /// </summary>
    long SelectedBytes => _selected.Sum(path => _files.TryGetValue(path, out var entry) ? entry.Size : 0L);
    /// <summary>
    /// For example, with 3 copies in a group, selecting all 3 counts that group once and selecting
    /// 2 counts nothing. Clicking copy rows one by one can reach the full set, which ToggleGroup
    /// alone never does.
    /// </summary>
    int FullySelectedGroups() => _selected
        .Select(path => _files.TryGetValue(path, out var entry) ? entry.Group : null)
        .OfType<DuplicateGroup>()
        .Distinct()
        .Count(group => group.Files.All(file => _selected.Contains(file.Path)));

    /// <summary>Mixed while only some copies are chosen; On once every copy in the group is chosen.</summary>
    Ui.CheckState StateOf(DuplicateGroup group)
    {
        // For example, 2 of 3 copies chosen gives Mixed, 3 of 3 gives On and 0 gives Off.
        int chosen = group.Files.Count(file => _selected.Contains(file.Path));
        return chosen == 0 ? Ui.CheckState.Off
             : chosen == group.Files.Count ? Ui.CheckState.On
             : Ui.CheckState.Mixed;
    }

    void ToggleGroup(DuplicateGroup group)
    {
        // A group with any copy chosen is cleared completely, so a Mixed group turns Off on its
        // first click.
        if (group.Files.Any(file => _selected.Contains(file.Path)))
        {
            foreach (var file in group.Files) _selected.Remove(file.Path);
        }
        else
        {
            // Keep one copy back: choosing an entire group deletes the file everywhere.
            foreach (var file in group.Files.Skip(1)) _selected.Add(file.Path);
        }
    }

    DuplicateGroup? Focused =>
        _focusedId is not null && _byId.TryGetValue(_focusedId, out var group) ? group : _visible.FirstOrDefault();
    /// <summary>
    /// Returns the stored id without checking that it still exists; rows compare against it to
    /// decide which one is highlighted.
    /// </summary>
    string? FocusedId => _focusedId ?? _visible.FirstOrDefault()?.Id;

    void Focus(DuplicateGroup group)
    {
        var previous = FocusedId;
        // Focusing the group that already has focus rebuilds nothing.
        if (previous == group.Id) return;
        _focusedId = group.Id;
        // Both rows change appearance, so both are repainted - and only they are.
        if (previous is not null && _applyGroup.TryGetValue(previous, out var lost)) lost();
        if (_applyGroup.TryGetValue(group.Id, out var gained)) gained();
        // The detail pane is rebuilt for the newly focused group.
        RefreshDetail();
    }

    UIElement Results()
    {
        // The old rows are discarded with the old page, so their painters must not be called.
        _applyGroup.Clear();
        _applyCopy.Clear();
        var board = new Grid
        {
            ColumnSpacing = 18,
            Padding = new Thickness(32, 0, 32, 8),
        };
        // A fixed 330-pixel group column and a detail column that takes the remaining width.
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        board.Children.Add(GroupColumn());
        // A new detail host is made for each results page, so the old page's host is not
        // reparented.
        _detailHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch, IsTabStop = false };
        Grid.SetColumn(_detailHost, 1);
        board.Children.Add(_detailHost);

        // Binding the list comes first; rows register painters as they are realized, and
        // RefreshDetail then repaints whichever exist.
        RefreshVisible();
        RefreshDetail();
        return board;
    }

    List<DuplicateGroup> Arrange()
    {
        IEnumerable<DuplicateGroup> groups = _groups;
        if (_query.Length > 0)
            groups = groups.Where(group => group.Name.Contains(_query, StringComparison.CurrentCultureIgnoreCase));
        return _sort switch
        {
            1 => groups.OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
            2 => groups.OrderByDescending(group => group.Files.Count).ThenByDescending(group => group.WastedBytes).ToList(),
            _ => groups.ToList(),
        };
    }

    UIElement GroupColumn()
    {
        var column = new Grid();
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Rows hold the header, the search field, the divider and the list, which takes the
        // remaining height.
        column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { ColumnSpacing = 8, Padding = new Thickness(16, 14, 16, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var counts = new StackPanel { Spacing = 3 };
        _groupTitle = Ui.Text("", 15, 1, FontWeights.SemiBold);
        _groupWasted = Ui.Text("", 12, 0.58);
        counts.Children.Add(_groupTitle);
        counts.Children.Add(_groupWasted);
        header.Children.Add(counts);
        // Sorting and searching only rebuild the visible list; selection and focus are kept.
        var sort = FileReview.SortMenu(SortTitles, () => _sort, index => { _sort = index; RefreshVisible(); });
        sort.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(sort, 1);
        header.Children.Add(sort);
        column.Children.Add(header);

        var search = FileReview.SearchField(_query, query => { _query = query; RefreshVisible(); }, null);
        search.Margin = new Thickness(12, 0, 12, 12);
        Grid.SetRow(search, 1);
        column.Children.Add(search);

        var divider = TableParts.Divider();
        Grid.SetRow(divider, 2);
        column.Children.Add(divider);

        // One small panel per group, not one panel per copy: an 800-item panel is what
        // freezes the window.  The rows are built while they scroll into view, so memory
        // follows the screen.
        _list = TableParts.CreateList();
        _list.ContainerContentChanging += OnGroupContainer;
        _list.Margin = new Thickness(0, 8, 0, 8);
        var host = new Grid();
        host.Children.Add(_list);
        _emptyHost = new() { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, IsTabStop = false };
        // The empty-state host sits in the same cell as the list, over its top.
        host.Children.Add(_emptyHost);
        Grid.SetRow(host, 3);
        column.Children.Add(host);
        return Ui.GlassCard(column);
    }

    void RefreshVisible()
    {
        // The old rows' painters go before the list is rebound; the new rows register their own.
        _visible = Arrange();
        _applyGroup.Clear();
        if (_list is not null) _list.ItemsSource = _visible;
        // The header counts every group and all wasted bytes, whatever the search currently hides.
        if (_groupTitle is not null) _groupTitle.Text = Loc.L("{0} 组重复文件", _groups.Count);
        if (_groupWasted is not null) _groupWasted.Text = Loc.L("保留一份可释放 {0}", ByteText.Format(_wasted));
        if (_visible.Count == 0)
        {
            var empty = Ui.EmptyState("magnifyingglass", Loc.L("没有匹配的文件"), Loc.L("换个关键词试试。"));
            empty.Margin = new Thickness(0, 20, 0, 0);
            _emptyHost.Content = empty;
        }
        else _emptyHost.Content = null;
        // Without an explicit focus the detail shows the first visible group, which the new filter
        // or order may have changed; an explicit focus keeps its detail even if its row is
        // filtered out.
        if (_focusedId is null) RefreshDetail();
    }

    void OnGroupContainer(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var group = (DuplicateGroup)args.Item;
        // A recycled row stops being repainted; a reused container gets a freshly built row.
        if (args.InRecycleQueue) { _applyGroup.Remove(group.Id); return; }
        // Containers whose template root is not a Grid are left as they are.
        if (args.ItemContainer.ContentTemplateRoot is not Grid cell) return;
        cell.Children.Clear();
        cell.Children.Add(GroupRow(group));
        // Marks the container's content as set, so the list does not apply its own template for
        // this item.
        args.Handled = true;
    }

    UIElement GroupRow(DuplicateGroup group)
    {
        var mark = new Ui.CheckMark(18, Ui.Cyan);
        mark.VerticalAlignment = VerticalAlignment.Center;
        var select = Ui.PlainButton(mark, new CornerRadius(8), Ui.Br(Clear), padding: new Thickness(8, 0, 4, 0));
        select.VerticalAlignment = VerticalAlignment.Stretch;
        ToolTipService.SetToolTip(select, Loc.L("选中或取消这一组的副本"));

        var icon = ShellIcon.View(group.Keeper.Path, group.Name, 28);
        icon.VerticalAlignment = VerticalAlignment.Center;

        var title = new StackPanel { Spacing = 2 };
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(new MiddleText(group.Name, 13, Ui.White(0.94), false, FontWeights.Medium));
        var detail = Ui.Text(Loc.L("{0} 个副本 · 每个 {1}", group.Files.Count, ByteText.Format(group.Size)), 11, 0.5);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Children.Add(detail);

        var wasted = Ui.Number(ByteText.Format(group.WastedBytes), 12.5, Ui.White(0.75), FontWeights.SemiBold);
        wasted.VerticalAlignment = VerticalAlignment.Center;

        var content = new Grid { ColumnSpacing = 10 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(icon);
        Grid.SetColumn(title, 1);
        content.Children.Add(title);
        Grid.SetColumn(wasted, 2);
        content.Children.Add(wasted);

        var row = Ui.PlainButton(content, new CornerRadius(10), Ui.Br(Clear), padding: new Thickness(2, 0, 10, 0));
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        row.VerticalAlignment = VerticalAlignment.Stretch;

        var wide = new Grid();
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wide.Children.Add(select);
        Grid.SetColumn(row, 1);
        wide.Children.Add(row);

        var box = new Border
        {
            CornerRadius = new CornerRadius(10), Height = 46, Margin = new Thickness(8, 1, 8, 1), Child = wide,
            Background = Ui.Br(Clear),
        };
        // Hover state is kept per row inside the closure, so each row's painter restores its own
        // background.
        bool hovered = false;
        void Paint()
        {
            bool current = FocusedId == group.Id;
            mark.Set(StateOf(group));
            wasted.Foreground = Ui.White(current ? 0.95 : 0.75);
            // Focus outweighs hover: the focused row keeps its strong background while the pointer
            // is on it.
            box.Background = current ? Ui.White(0.13)
                : hovered ? Ui.White(0.05) : Ui.Br(Clear);
        }
        box.PointerEntered += (_, _) => { hovered = true; Paint(); };
        box.PointerExited += (_, _) => { hovered = false; Paint(); };
        // Clicking the row body only focuses; the check button on the left toggles selection.
        row.Click += (_, _) => Focus(group);
        // Focus returns early when this group is already focused, so Paint runs again to show the
        // new check state, RefreshCopies updates a detail that was not rebuilt, and RefreshChrome
        // updates the orb, caption and notice.
        select.Click += (_, _) => { ToggleGroup(group); Focus(group); Paint(); RefreshCopies(); RefreshChrome(); };
        FileReview.AttachFileMenu(box, group.Keeper.Path);
        // A new row for the same group replaces the painter of the row it succeeds.
        _applyGroup[group.Id] = Paint;
        Paint();
        return box;
    }

    void RefreshDetail()
    {
        // The old copy rows leave with the old layout, so their painters go first.
        _applyCopy.Clear();
        _noticeHost = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Detail places _noticeHost in its layout, so the fresh host must exist before this call
        // and RefreshNotice must follow it.
        _detailHost.Content = Detail(Focused);
        RefreshNotice();
        // The group rows are repainted, not rebuilt, so the list keeps its scroll position.
        foreach (var paint in _applyGroup.Values) paint();
    }

    UIElement Detail(DuplicateGroup? group)
    {
        if (group is null)
        {
            // Shown when there are no groups or none is visible.
            return Ui.EmptyState("doc.on.doc", Loc.L("没有重复文件"), Loc.L("从左侧选择一组查看。"));
        }

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Rows hold the header, the warning, the notice host and the copy list, which takes the
        // remaining height.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { ColumnSpacing = 14, Margin = new Thickness(4, 8, 4, 0) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = ShellIcon.View(group.Keeper.Path, group.Name, 48);
        icon.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(icon);
        var titles = new StackPanel { Spacing = 4 };
        titles.VerticalAlignment = VerticalAlignment.Center;
        titles.Children.Add(new MiddleText(group.Name, 22, Ui.White(1), false, FontWeights.Bold));
        var detail = Ui.Text(Loc.L("{0} 个内容完全相同的副本 · 每个 {1} · {2}",
            group.Files.Count, ByteText.Format(group.Size), LargeFileCatalog.Title(group.Kind)), 12.5, 0.6);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(detail);
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        layout.Children.Add(header);

        var notice = new Grid { ColumnSpacing = 8, Margin = new Thickness(4, 20, 4, 0) };
        notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        notice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sign = Ui.Icon("exclamationmark.triangle", 12, Ui.Br(Ui.Gold, 0.9), 2.2);
        sign.VerticalAlignment = VerticalAlignment.Top;
        sign.Margin = new Thickness(0, 1, 0, 0);
        notice.Children.Add(sign);
        var words = Ui.Text(Loc.L("处理前请仔细核对每一项。如果你是开发人员，请确认它是否是程序预先创建的存储文件，比如数据库文件。"),
            11.5, 0.55);
        Grid.SetColumn(words, 1);
        notice.Children.Add(words);
        Grid.SetRow(notice, 1);
        layout.Children.Add(notice);

        _noticeHost.Margin = new Thickness(0, 16, 0, 0);
        Grid.SetRow(_noticeHost, 2);
        layout.Children.Add(_noticeHost);

        // Each row is built while it is on screen, not as part of this method, so the list stays
        // light however many copies the scan turned up.
        var copies = TableParts.CreateList();
        copies.ContainerContentChanging += OnCopyContainer;
        copies.ItemsSource = group.Files;
        copies.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(copies, 3);
        layout.Children.Add(copies);
        return layout;
    }

    void OnCopyContainer(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var file = (LargeFileItem)args.Item;
        if (args.InRecycleQueue) { _applyCopy.Remove(file.Path); return; }
        if (args.ItemContainer.ContentTemplateRoot is not Grid cell) return;
        // The badge goes to the focused group's first copy, compared by reference; that copy is
        // the one ToggleGroup leaves unchosen.
        bool keeper = Focused is { Files.Count: > 0 } group && ReferenceEquals(group.Files[0], file);
        var body = new StackPanel();
        body.Children.Add(CopyRow(file, keeper));
        // The divider is indented 74 pixels, as passed to TableParts.Divider.
        body.Children.Add(TableParts.Divider(74));
        cell.Children.Clear();
        cell.Children.Add(body);
        args.Handled = true;
    }

    UIElement CopyRow(LargeFileItem file, bool keeper)
    {
        var mark = new Ui.CheckMark(18, Ui.Cyan);
        mark.VerticalAlignment = VerticalAlignment.Center;
        var icon = ShellIcon.View(file.Path, file.Name, 30);
        icon.VerticalAlignment = VerticalAlignment.Center;

        var place = new Grid { ColumnSpacing = 8 };
        place.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        place.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var folder = new MiddleText(Ui.ShortPath(file.Folder), 13, Ui.White(0.94), false, FontWeights.Medium);
        place.Children.Add(folder);
        if (keeper)
        {
            var badge = Ui.Badge(Loc.L("建议保留"), Ui.Green);
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 1);
            place.Children.Add(badge);
        }

        var items = new StackPanel { Spacing = 2 };
        items.VerticalAlignment = VerticalAlignment.Center;
        items.Children.Add(place);
        var detail = Ui.Text(Loc.L("{0} · 上次使用 {1}", file.Name, FileReview.RelativeDate(file.LastUsed)),
            11.5, 0.48);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        items.Children.Add(detail);

        var line = new Grid { ColumnSpacing = 14 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.Children.Add(mark);
        Grid.SetColumn(icon, 1);
        line.Children.Add(icon);
        Grid.SetColumn(items, 2);
        line.Children.Add(items);

        var selectRow = Ui.PlainButton(line, new CornerRadius(12), Ui.Br(Clear), padding: new Thickness(12, 9, 4, 9));
        selectRow.HorizontalAlignment = HorizontalAlignment.Stretch;
        selectRow.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var reveal = TableParts.RevealButton(file.Path);
        reveal.Margin = new Thickness(0, 0, 10, 0);
        reveal.RenderTransformOrigin = new Point(0.5, 0.5);
        reveal.RenderTransform = new ScaleTransform { ScaleX = 0.9, ScaleY = 0.9 };
        var wide = new Grid();
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wide.Children.Add(selectRow);
        Grid.SetColumn(reveal, 1);
        wide.Children.Add(reveal);

        var box = new Border { CornerRadius = new CornerRadius(12), Child = wide, Background = Ui.Br(Clear) };
        ToolTipService.SetToolTip(folder, file.Path);
        bool hovered = false;
        void Paint()
        {
            bool chosen = _selected.Contains(file.Path);
            mark.Set(chosen ? Ui.CheckState.On : Ui.CheckState.Off);
            box.Background = chosen ? Ui.White(0.08)
                : hovered ? Ui.White(0.05) : Ui.Br(Clear);
            // The reveal button is invisible and ignores clicks unless the pointer is over the
            // row.
            reveal.Opacity = hovered ? 1 : 0;
            reveal.IsHitTestVisible = hovered;
        }
        box.PointerEntered += (_, _) => { hovered = true; Paint(); };
        box.PointerExited += (_, _) => { hovered = false; Paint(); };
        selectRow.Click += (_, _) =>
        {
            // Add returns false when the path is already chosen, in which case the click removes
            // it.
            if (!_selected.Add(file.Path)) _selected.Remove(file.Path);
            Paint();
            // Only this group's own row changes.
            if (_files.TryGetValue(file.Path, out var entry) && _applyGroup.TryGetValue(entry.Group.Id, out var refresh)) refresh();
            RefreshChrome();
        };
        FileReview.AttachFileMenu(box, file.Path);
        _applyCopy[file.Path] = Paint;
        Paint();
        return box;
    }

    /// <summary>
    /// Repaints only the copy rows, which is all a selection change can alter there.
    /// Unlike <see cref="RefreshDetail"/>, it does not rebuild the layout, which would
    /// scroll the detail back to the top.
    /// </summary>
    void RefreshCopies()
    {
        foreach (var paint in _applyCopy.Values) paint();
    }

    void RefreshNotice()
    {
        int full = FullySelectedGroups();
        // A pending message takes the place of the all-copies warning rather than appearing beside
        // it.
        if (_message is not null) { _noticeHost.Content = Ui.Notice(_message, _messageKind); return; }
        _noticeHost.Content = full > 0
            ? Ui.Notice(Loc.L("有 {0} 组的所有副本都被选中，处理后不会保留任何一份。", full), Ui.NoticeKind.Warning)
            : null;
    }

    /// <summary>
    /// Repaints what depends on the selection without rebuilding the list or leaving the results page.
    /// </summary>
    void RefreshChrome()
    {
        if (_current == Stage.Results)
        {
            _orb.Enabled = _selected.Count > 0;
            // With nothing chosen the caption is left blank instead of showing a zero size.
            if (_caption is not null) _caption.Text = _selected.Count > 0 ? ByteText.Format(SelectedBytes) : "";
        }
        RefreshNotice();
    }

    async Task RemoveAsync()
    {
        // Nothing is removed without a selection and a XamlRoot to host the confirmation dialog.
        if (_selected.Count == 0 || XamlRoot is not { } root) return;
        if (AppServices.ActivationPrompt() is { } prompt)
        {
            _message = prompt;
            _messageKind = Ui.NoticeKind.Warning;
            // The results page is rebuilt so the prompt appears in its notice.
            Go(Stage.Results);
            return;
        }
        // Targets follow group order and include only chosen paths that still belong to a group.
        var targets = _groups.SelectMany(group => group.Files).Where(file => _selected.Contains(file.Path)).ToList();
        long bytes = targets.Sum(file => file.Bytes);
        int full = FullySelectedGroups();
        // The dialog repeats the warning when some group would lose every copy.
        string extra = full > 0 ? "\n" + Loc.L("其中 {0} 组的所有副本都被选中，处理后不会保留任何一份。", full) : "";
        if (!await FileReview.ConfirmRemove(root, _mode, targets.Count, bytes, extra)) return;

        // The mode is read once, so a menu change during the removal does not affect it.
        var mode = _mode;
        _lastMode = mode;
        _message = null;
        _workingCount = targets.Count;
        _workingBytes = bytes;
        _progressMilli = 0;
        _cts?.Cancel();
        _cts = new();
        var token = _cts.Token;
        Go(Stage.Working);

        FileReview.RemoveOutcome outcome;
        try
        {
            // The callback runs off the UI thread and only stores the value; Tick turns it into
            // orb progress.
            outcome = await Task.Run(() => FileReview.Remove(targets, mode, token, milli => _progressMilli = milli));
        }
        catch (LicenseRequiredException)
        {
            _message = Loc.L("需要激活后才能移除。");
            _messageKind = Ui.NoticeKind.Warning;
            // A missing license returns to the results with the selection intact and opens the
            // unlock flow.
            AppServices.ShowUnlock();
            Go(Stage.Results);
            return;
        }
        catch (Exception)
        {
            _message = Loc.L("移除没有完成，请稍后再试。");
            _messageKind = Ui.NoticeKind.Error;
            Go(Stage.Results);
            return;
        }
        // Past this point the removal finished, so only the page update is skipped after a
        // release.
        if (_released) return;

        _processedCount = outcome.Done.Count;
        // Bytes count only the files the removal reported done, not everything that was selected.
        _processedBytes = targets.Where(file => outcome.Done.Contains(file.Path)).Sum(file => file.Bytes);
        // Groups for which Removing yields null are dropped by OfType; the rest carry only their
        // surviving copies.
        _groups = _groups.Select(group => group.Removing(outcome.Done)).OfType<DuplicateGroup>().ToList();
        Reindex();
        // Chosen paths that left the index are pruned, so SelectedBytes and the caption match what
        // remains.
        _selected.RemoveWhere(path => !_files.ContainsKey(path));
        // Focus moves to the first remaining group when its own group is gone.
        if (_focusedId is null || !_byId.ContainsKey(_focusedId)) _focusedId = _groups.FirstOrDefault()?.Id;
        _message = outcome.Message;
        _messageKind = outcome.Kind;
        // With groups left and a message, such as a partial failure, the page stays on the results
        // so the message shows there; otherwise it goes to Done.
        Go(_groups.Count == 0 || _message is null ? Stage.Done : Stage.Results);
        JobNotifier.JobDone("duplicates", Loc.L("已处理 {0} 项，约 {1}。",
            _processedCount, ByteText.Format(_processedBytes)), null);
    }

    /// <summary>
    /// When groups remain, Done offers a link back to them, which clears the message before
    /// returning to the results.
    /// </summary>
    UIElement Done() => FileReview.Done("duplicates", _lastMode, _processedBytes, _processedCount, _message,
        _groups.Count > 0 ? Loc.L("查看剩余 {0} 组重复文件", _groups.Count) : null,
        () => { _message = null; Go(Stage.Results); });

    /// <summary>Carries the latest comparison progress.</summary>
    sealed class Sink : IProgress<DuplicateProgress>
    {
        /// <summary>
        /// Volatile so the UI thread sees the latest value written by the worker; Report overwrites
        /// it, and Tick shows only whichever report is newest.
        /// </summary>
        public volatile DuplicateProgress? Latest;
        public void Report(DuplicateProgress value) { Latest = value; }
    }

    /// <summary>
    /// Declared in the order the page normally moves through.
    /// </summary>
    enum Stage { Welcome, Scanning, Results, Working, Done }
}
