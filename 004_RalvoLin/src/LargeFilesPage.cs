using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using RalvoLin.Engine;

namespace RalvoLin;

/// Finds the biggest files under a drive or folder, narrows them by size, age, kind and name,
/// and removes the ones the user picks, to the recycle bin or for good.
sealed class LargeFilesPage
{
    static string Title => Loc.L("大型和旧文件");
    static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);

    readonly Window _window;
    readonly Grid _frame;
    readonly Ui.StageHost _host = new();
    readonly Ui.Orb _orb = new(Loc.L("扫描"));
    readonly Ui.OrbBarView _bar;
    readonly ContentControl _top = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly ScopePicker _scope = new();
    readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    List<LargeFileItem> _files = new();
    List<LargeFileItem> _visible = new();
    Stage _current;
    LargeFileSizeBand? _size;
    LargeFileAgeBand? _age;
    LargeFileKind? _kind;
    string _query = "";
    RemoveMode _mode;
    RemoveMode _lastMode;
    string? _message;
    Ui.NoticeKind _messageKind = Ui.NoticeKind.Warning;
    int _processedCount;
    long _processedBytes;
    int _workingCount;
    long _workingBytes;
    volatile int _progressMilli;
    CancellationTokenSource? _cts;
    DispatcherQueueTimer? _timer;
    Relay _relay = new();
    bool _released;

    ListView? _list;
    ContentControl _emptyHost = new();
    ContentControl _noticeHost = new() { IsTabStop = false };
    TextBlock? _pathText, _caption, _summary;

    public LargeFilesPage(Window window)
    {
        _window = window;
        _bar = new(_orb);
        _frame = Kit.Shell(_top, _host, _bar);
        PageMemory.Bind(_frame, ReleaseIdle);

        _orb.Clicked += OnOrb;
        _frame.Unloaded += (_, _) => _timer?.Stop();
        _frame.Loaded += (_, _) =>
        {
            if (_host.Content is null) Go(Stage.Welcome);
            else if (_current is Stage.Scanning or Stage.Working) _timer?.Start();
        };
    }

    public UIElement Root => _frame;

    XamlRoot? XamlRoot => _frame.XamlRoot;

    /// <summary>Drops the results and stops a scan; once released the page stays blank.</summary>
    void ReleaseIdle()
    {
        if (_released) return;
        _released = true;
        if (_current == Stage.Scanning) _cts?.Cancel();
        _timer?.Stop();
        _files = new();
        _visible = new();
        _selected.Clear();
        if (_list is not null) _list.ItemsSource = null;
        _list = null;
        _relay = new();
        _host.Content = null;
    }

    void Go(Stage stage)
    {
        if (_released) return;
        _current = stage;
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
            _timer ??= _frame.DispatcherQueue.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(110);
            _timer.Tick -= Tick;
            _timer.Tick += Tick;
            _timer.Start();
        }
    }

    void Tick(DispatcherQueueTimer sender, object args)
    {
        if (_released) return;
        if (_current == Stage.Working)
        {
            _orb.Set(Loc.L("停止"), Ui.OrbPhase.Progress, Math.Max(0.02, _progressMilli / 1000.0));
            return;
        }
        if (_relay.Latest is null) return;
        if (_pathText is not null) _pathText.Text = Ui.ShortPath(_relay.CurrentPath ?? _relay.Latest.Path);
        if (_caption is not null) _caption.Text = Loc.L("{0} 个文件", _relay.Count.ToString("N0"));
    }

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
                    if (XamlRoot is { } xaml && !await Kit.ConfirmRestart(xaml)) return;
                    Reset();
                };
                return Kit.TopBar(Title, back);
            case Stage.Done:
                var restart = Ui.Pill(Loc.L("重新开始"), "arrow.counterclockwise");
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
                _caption = Ui.OrbCaption(SelectedBytes);
                _orb.Set(Loc.L("移除"), Ui.OrbPhase.Idle, 0);
                _orb.Enabled = _selected.Count > 0;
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
            case Stage.Welcome: _ = ScanAsync(); break;
            case Stage.Scanning:
            case Stage.Working: _cts?.Cancel(); break;
            case Stage.Results: _ = RemoveAsync(); break;
        }
    }

    void Reset()
    {
        _cts?.Cancel();
        _files = new();
        _selected.Clear();
        _message = null;
        _scope.Refresh();
        Go(Stage.Welcome);
    }

    // ---------------------------------------------------- welcome / busy ----

    UIElement Welcome()
    {
        var panel = FileReview.WelcomeText(Title, Loc.L("找出占用空间最多、很久没有用过的文件。"));
        panel.Children.Add(FileReview.Benefit(Loc.L("按大小和时间筛选"),
            Loc.L("按大小、上次使用时间和类型查看，先处理最占地方的。"), "doc.badge.clock", 32));
        panel.Children.Add(FileReview.Benefit(Loc.L("由你决定"),
            Loc.L("逐个核对后再移到回收站，或直接永久删除。"), "checkmark.circle", 26));

        var picker = _scope.Build(_window, () =>
        {
            _message = null;
            _host.Show(Welcome(), false);
            _orb.Enabled = _scope.CanStart;
        });
        picker.Margin = new Thickness(0, 34, 0, 0);
        panel.Children.Add(picker);

        var threshold = Ui.Text(Loc.L("只列出 {0} 以上的文件。", ByteText.Format(VolumeSnapshot.LargeFileMinimum)), 11.5, 0.5);
        threshold.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(threshold);

        if (_message is not null)
        {
            var message = Ui.Text(_message, 13, 1, wrap: true);
            message.Foreground = Ui.Br(Ui.Gold);
            message.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(message);
        }
        return FileReview.SideBySide(panel, Ui.IllustrationView(Ui.IllustrationKey("large"), 270, Ui.IllustrationMode.Idle));
    }

    UIElement Scanning()
    {
        var busy = FileReview.Busy("large", Loc.L("正在查找大文件…"), _scope.Root ?? "", null);
        _pathText = busy.Detail;
        return busy.Root;
    }

    UIElement Working() =>
        FileReview.Busy("large", Loc.L("正在移除…"),
            Loc.L("{0} 个项目 · {1}", _workingCount, ByteText.Format(_workingBytes)), null).Root;

    async Task ScanAsync()
    {
        var root = _scope.Root;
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
            Go(Stage.Welcome);
            return;
        }

        _message = null;
        _cts?.Cancel();
        _cts = new();
        var token = _cts.Token;
        _relay = new();
        Go(Stage.Scanning);

        try
        {
            var snapshot = await VolumeSnapshot.LoadAsync(root, Protection.IsDriveRoot(root), _relay, token);
            if (_released) return;
            // Reading when each file was last used touches the disk, so it stays off the UI thread.
            var files = await Task.Run(() => snapshot.LargeFiles()
                .Select(entry => LargeFileCatalog.Describe(entry.Path, entry.Bytes)).ToList(), token);
            if (_released) return;
            if (files.Count == 0)
            {
                _message = Loc.L("没有发现 {0} 以上的文件。", ByteText.Format(VolumeSnapshot.LargeFileMinimum));
                Go(Stage.Welcome);
                JobNotifier.ScanReady("large", _message, null);
                return;
            }

            _files = files;
            _selected.Clear();
            _size = null;
            _age = null;
            _kind = null;
            _query = "";
            Go(Stage.Results);
            JobNotifier.ScanReady("large",
                Loc.L("发现 {0} 个大文件，共 {1}。", files.Count, ByteText.Format(files.Sum(file => file.Bytes))), null);
        }
        catch (OperationCanceledException)
        {
            Go(Stage.Welcome);
        }
        catch (Exception)
        {
            _message = Loc.L("没能查看这个位置，请稍后再试。");
            Go(Stage.Welcome);
        }
    }

    // ---------------------------------------------------------- results ----

    long SelectedBytes => _files.Where(file => _selected.Contains(file.Path)).Sum(file => file.Bytes);

    /// <summary>The files that pass every filter and the search, biggest first.</summary>
    List<LargeFileItem> Arrange()
    {
        var now = DateTime.Now;
        return _files.Where(file => (_size is null || file.SizeBand == _size)
                                    && (_age is null || file.AgeBand(now) == _age)
                                    && (_kind is null || file.Kind == _kind)
                                    && (_query.Length == 0 || file.Name.Contains(_query, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
    }

    UIElement Results()
    {
        var board = new Grid { RowSpacing = 12, Padding = new Thickness(32, 0, 32, 8) };
        board.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        board.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        board.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new Grid { ColumnSpacing = 8 };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _summary = Ui.Text("", 15, 1, FontWeights.SemiBold);
        _summary.VerticalAlignment = VerticalAlignment.Center;
        toolbar.Children.Add(_summary);
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        filters.Children.Add(Filter([null, LargeFileSizeBand.Huge, LargeFileSizeBand.Large],
            band => band switch
            {
                null => Loc.L("全部大小"),
                LargeFileSizeBand.Huge => Loc.L("1 GB 以上"),
                _ => Loc.L("{0} 到 1 GB", ByteText.Format(VolumeSnapshot.LargeFileMinimum)),
            }, () => _size, band => _size = band));
        filters.Children.Add(Filter([null, LargeFileAgeBand.OverYear, LargeFileAgeBand.OverMonth, LargeFileAgeBand.OverWeek, LargeFileAgeBand.Recent],
            band => band switch
            {
                null => Loc.L("任何时间"),
                LargeFileAgeBand.OverYear => Loc.L("一年以上未使用"),
                LargeFileAgeBand.OverMonth => Loc.L("一个月到一年"),
                LargeFileAgeBand.OverWeek => Loc.L("一周到一个月"),
                _ => Loc.L("最近一周"),
            }, () => _age, band => _age = band));
        filters.Children.Add(Filter([null, .. Enum.GetValues<LargeFileKind>().Cast<LargeFileKind?>()],
            kind => kind is { } value ? LargeFileCatalog.Title(value) : Loc.L("全部类型"), () => _kind, kind => _kind = kind));
        var search = FileReview.SearchField(_query, query => { _query = query; RefreshVisible(); }, 200);
        search.Margin = new Thickness(6, 0, 0, 0);
        filters.Children.Add(search);
        Grid.SetColumn(filters, 1);
        toolbar.Children.Add(filters);
        board.Children.Add(toolbar);

        _noticeHost = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(_noticeHost, 1);
        board.Children.Add(_noticeHost);

        _list = TableParts.CreateList();
        _list.ContainerContentChanging += OnRowContainer;
        _list.Margin = new Thickness(0, 4, 0, 4);
        var host = new Grid();
        host.Children.Add(_list);
        _emptyHost = new() { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, IsTabStop = false };
        host.Children.Add(_emptyHost);
        var card = Ui.GlassCard(host, 6);
        Grid.SetRow(card, 2);
        board.Children.Add(card);

        RefreshVisible();
        RefreshChrome();
        return board;
    }

    /// <summary>A dropdown over one filter's choices; picking one refreshes the list.</summary>
    Button Filter<T>(T?[] choices, Func<T?, string> title, Func<T?> current, Action<T?> choose) where T : struct =>
        FileReview.SortMenu(choices.Select(title).ToArray(), () => Array.IndexOf(choices, current()),
            index => { choose(choices[index]); RefreshVisible(); });

    void RefreshVisible()
    {
        _visible = Arrange();
        if (_list is not null) _list.ItemsSource = _visible;
        if (_summary is not null)
            _summary.Text = Loc.L("{0} 个文件 · {1}", _visible.Count, ByteText.Format(_visible.Sum(file => file.Bytes)));
        _emptyHost.Content = _visible.Count == 0
            ? Ui.EmptyState("magnifyingglass", Loc.L("没有匹配的文件"), Loc.L("换个筛选条件或关键词试试。"))
            : null;
    }

    void OnRowContainer(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var file = (LargeFileItem)args.Item;
        if (args.InRecycleQueue || args.ItemContainer.ContentTemplateRoot is not Grid cell) return;
        var body = new StackPanel();
        body.Children.Add(FileRow(file));
        body.Children.Add(TableParts.Divider(74));
        cell.Children.Clear();
        cell.Children.Add(body);
        args.Handled = true;
    }

    UIElement FileRow(LargeFileItem file)
    {
        var mark = new Ui.CheckMark(18, Ui.Cyan);
        mark.VerticalAlignment = VerticalAlignment.Center;
        var icon = ShellIcon.View(file.Path, file.Name, 30);
        icon.VerticalAlignment = VerticalAlignment.Center;

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new MiddleText(file.Name, 13, Ui.White(0.94), false, FontWeights.Medium));
        var detail = Ui.Text(Loc.L("{0} · 上次使用 {1} · {2}", Ui.ShortPath(file.Folder),
            FileReview.RelativeDate(file.LastUsed), LargeFileCatalog.Title(file.Kind)), 11.5, 0.48);
        texts.Children.Add(detail);

        var size = Ui.Number(ByteText.Format(file.Bytes), 13, Ui.White(0.82));
        size.VerticalAlignment = VerticalAlignment.Center;

        var line = new Grid { ColumnSpacing = 14 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(mark);
        Grid.SetColumn(icon, 1);
        line.Children.Add(icon);
        Grid.SetColumn(texts, 2);
        line.Children.Add(texts);
        Grid.SetColumn(size, 3);
        line.Children.Add(size);

        var selectRow = Ui.PlainButton(line, new CornerRadius(12), Ui.Br(Clear), padding: new Thickness(12, 9, 12, 9));
        selectRow.HorizontalAlignment = HorizontalAlignment.Stretch;
        selectRow.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var reveal = TableParts.RevealButton(file.Path);
        reveal.Margin = new Thickness(0, 0, 10, 0);
        var wide = new Grid();
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wide.Children.Add(selectRow);
        Grid.SetColumn(reveal, 1);
        wide.Children.Add(reveal);

        var box = new Border { CornerRadius = new CornerRadius(12), Child = wide, Background = Ui.Br(Clear) };
        ToolTipService.SetToolTip(texts, file.Path);
        bool hovered = false;
        void Paint()
        {
            bool chosen = _selected.Contains(file.Path);
            mark.Set(chosen ? Ui.CheckState.On : Ui.CheckState.Off);
            box.Background = chosen ? Ui.White(0.08) : hovered ? Ui.White(0.05) : Ui.Br(Clear);
            reveal.Opacity = hovered ? 1 : 0;
            reveal.IsHitTestVisible = hovered;
        }
        box.PointerEntered += (_, _) => { hovered = true; Paint(); };
        box.PointerExited += (_, _) => { hovered = false; Paint(); };
        selectRow.Click += (_, _) =>
        {
            if (!_selected.Add(file.Path)) _selected.Remove(file.Path);
            Paint();
            RefreshChrome();
        };
        FileReview.AttachFileMenu(box, file.Path);
        Paint();
        return box;
    }

    /// <summary>What depends on the selection: the orb, its caption and the notice.</summary>
    void RefreshChrome()
    {
        if (_current == Stage.Results)
        {
            _orb.Enabled = _selected.Count > 0;
            if (_caption is not null) _caption.Text = _selected.Count > 0 ? ByteText.Format(SelectedBytes) : "";
        }
        _noticeHost.Content = _message is null ? null : Ui.Notice(_message, _messageKind);
    }

    async Task RemoveAsync()
    {
        if (_selected.Count == 0 || XamlRoot is not { } root) return;
        if (AppServices.ActivationPrompt() is { } prompt)
        {
            _message = prompt;
            _messageKind = Ui.NoticeKind.Warning;
            Go(Stage.Results);
            return;
        }
        var targets = _files.Where(file => _selected.Contains(file.Path)).ToList();
        long bytes = targets.Sum(file => file.Bytes);
        if (!await FileReview.ConfirmRemove(root, _mode, targets.Count, bytes)) return;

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
            outcome = await Task.Run(() => FileReview.Remove(targets, mode, token, milli => _progressMilli = milli));
        }
        catch (LicenseRequiredException)
        {
            _message = Loc.L("需要激活后才能移除。");
            _messageKind = Ui.NoticeKind.Warning;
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
        if (_released) return;

        _processedCount = outcome.Done.Count;
        _processedBytes = targets.Where(file => outcome.Done.Contains(file.Path)).Sum(file => file.Bytes);
        // Files that failed stay listed and selected, so a retry needs no new scan.
        _files = _files.Where(file => !outcome.Done.Contains(file.Path)).ToList();
        _selected.RemoveWhere(outcome.Done.Contains);
        _message = outcome.Message;
        _messageKind = outcome.Kind;
        Go(_files.Count == 0 || _message is null ? Stage.Done : Stage.Results);
        JobNotifier.JobDone("large", Loc.L("已处理 {0} 项，约 {1}。",
            _processedCount, ByteText.Format(_processedBytes)), null);
    }

    UIElement Done() => FileReview.Done("large", _lastMode, _processedBytes, _processedCount, _message,
        _files.Count > 0 ? Loc.L("查看剩余 {0} 个文件", _files.Count) : null,
        () => { _message = null; Go(Stage.Results); });

    enum Stage { Welcome, Scanning, Results, Working, Done }
}
