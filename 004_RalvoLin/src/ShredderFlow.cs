/*
 * Runs a four-stage shredder screen (welcome, file list, shredding, done) that collects file paths
 * from a picker or drag-and-drop and, after a confirmed dialog, hands a copy of them to
 * Shredder.DestroyAsync. Go is the one place that changes stage: it rebuilds the top bar and stage
 * content, then sets the orb and bar for that stage. While shredding, a dispatcher timer polls the
 * current Relay every 120 ms to refresh the file count. ReleaseIdle clears the list and content
 * and sets _released, which makes Go and the end of ShredAsync stop updating the screen.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalvoLin.Engine;
using static RalvoLin.Ui;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;

namespace RalvoLin;

/// <summary>The shredder: pick files, then delete them permanently.</summary>
internal sealed class ShredderFlow
{
    /// <summary>
    /// Drives both the page content and input rules: drag-and-drop and the shred click are honoured
    /// only in Welcome or List.
    /// </summary>
    private enum Stage { Welcome, List, Shredding, Done }

    private readonly ContentControl _top = new() { HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly StageHost _stage = new();
    private readonly Orb _orb = new(Loc.L("粉碎"));
    private readonly Window _window;
    private readonly Grid _frame;
    private readonly OrbBarView _bar;
    /// <summary>
    /// Holds paths in insertion order; Add keeps them unique case-insensitively.
    /// </summary>
    private readonly List<string> _paths = new();
    private Stage _current = Stage.Welcome;
    /// <summary>
    /// Set by ShredAsync before it switches to Done, which reads it without a null check.
    /// </summary>
    private CleanResult? _result;
    /// <summary>
    /// Shown as a notice on the Welcome and List pages until restart or the next confirmed shred
    /// clears it.
    /// </summary>
    private string? _message;
    private NoticeKind _messageKind = NoticeKind.Warning;
    /// <summary>
    /// Replaced before each run so Tick never reads progress left from an earlier run.
    /// </summary>
    private Relay _relay = new();
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// Points at the counter built by Shredding; Tick writes into it and skips while it is null.
    /// </summary>
    private TextBlock? _count;
    private CancellationTokenSource? _cts;
    private bool _released;

    public ShredderFlow(Window window)
    {
        _window = window;
        _bar = new OrbBarView(_orb);
        _frame = Kit.Shell(_top, _stage, _bar);

        // Hands ReleaseIdle to PageMemory so this page's state can be dropped.
        PageMemory.Bind(_frame, ReleaseIdle);

        _frame.AllowDrop = true;
        // Without setting AcceptedOperation the drop is refused, so files can only be dragged in
        // on the Welcome and List pages.
        _frame.DragOver += (_, e) =>
        {
            if (_current is Stage.Welcome or Stage.List
                && e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
            }
        };
        _frame.Drop += async (_, e) =>
        {
            // Repeats the DragOver check because the stage may have changed and Drop can still
            // fire.
            if ((_current is Stage.Welcome or Stage.List)
                && e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Folders are filtered out; only file paths reach Add.
                Add(items.Where(item => item.IsOfType(StorageItemTypes.File)).Select(item => item.Path));
            }
        };
        // Fire-and-forget; ShredAsync does its own stage and state checks, so extra clicks are
        // harmless.
        _orb.Clicked += () => { _ = ShredAsync(); };

        _frame.Unloaded += (_, _) => _timer?.Stop();
        // The first load builds the welcome page; a later load during a run restarts the timer
        // that Unloaded stopped.
        _frame.Loaded += (_, _) =>
        {
            if (_stage.Content is null)
            {
                Go(Stage.Welcome);
            }
            else if (_current == Stage.Shredding)
            {
                _timer?.Start();
            }
        };
    }

    public UIElement Root => _frame;

    /// <summary>
    /// Runs its body once; later calls return at once.
    /// </summary>
    private void ReleaseIdle()
    {
        if (_released) return;
        _released = true;
        _timer?.Stop();
        _paths.Clear();
        _result = null;
        _relay = new Relay();
        _stage.Content = null;
    }

    /// <summary>
    /// Skips empty and duplicate paths, e.g. adding "C:\A.txt" and then "c:\a.txt" keeps only the
    /// first. Moves to List only when something is held, so dropping only folders on the welcome
    /// page leaves it unchanged.
    /// </summary>
    private void Add(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (!string.IsNullOrEmpty(path) && !_paths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _paths.Add(path);
            }
        }

        if (_paths.Count > 0)
        {
            Go(Stage.List);
        }
    }

    /// <summary>
    /// Reads sizes from disk on each call; files that are missing or unreadable count as zero, so
    /// the total can differ between calls.
    /// </summary>
    private long TotalBytes()
    {
        long total = 0;
        foreach (var path in _paths)
        {
            try { total += new FileInfo(path).Length; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return total;
    }

    /// <summary>
    /// Does nothing once released; otherwise rebuilds the whole page for the given stage.
    /// </summary>
    private void Go(Stage stage)
    {
        if (_released) return;
        _current = stage;
        // Stops polling on every switch; only the Shredding case below restarts it.
        _timer?.Stop();

        _top.Content = BuildTop();
        _stage.Show(stage switch
        {
            Stage.Welcome => Welcome(),
            Stage.List => ListStage(),
            Stage.Shredding => Shredding(),
            _ => Done(),
        }, fade: true);

        switch (stage)
        {
            case Stage.List:
                _orb.Set(Loc.L("粉碎"), OrbPhase.Idle);
                _orb.Enabled = _paths.Count > 0;
                // The bar caption shows the combined size of the listed files.
                _bar.Set(null, Ui.OrbCaption(TotalBytes()));
                break;
            case Stage.Shredding:
                _orb.Set(Loc.L("粉碎中"), OrbPhase.Indeterminate);
                // Left enabled while shredding, but ShredAsync returns early outside List, so
                // clicks do nothing.
                _orb.Enabled = true;
                _bar.Set();
                // The timer is created once and reused across runs.
                _timer ??= _frame.DispatcherQueue.CreateTimer();
                _timer.Interval = TimeSpan.FromMilliseconds(120);
                // Removing before adding keeps exactly one Tick handler attached however many runs
                // there are.
                _timer.Tick -= Tick;
                _timer.Tick += Tick;
                _timer.Start();
                break;
            default:
                _bar.Set(null, null, false);
                break;
        }
    }

    /// <summary>
    /// Stays silent until both the counter exists and the relay has reported progress, leaving the
    /// initial text in place until then.
    /// </summary>
    private void Tick(DispatcherQueueTimer sender, object args)
    {
        if (_count is null)
        {
            return;
        }
        if (_relay.Latest is { } progress)
        {
            // _paths is not changed during a run, because drops and the list page are unavailable,
            // so its count matches the snapshot being destroyed.
            _count.Text = Loc.L("{0} / {1} 个文件", progress.Found, _paths.Count);
        }
    }

    /// <summary>
    /// The welcome page gets an empty top area; List and Done get a title bar with a restart
    /// button.
    /// </summary>
    private UIElement BuildTop()
    {
        if (_current == Stage.Welcome)
        {
            return Kit.EmptyTop();
        }
        Button? action = null;
        if (_current is Stage.List or Stage.Done)
        {
            action = Ui.Pill(Loc.L("重新开始"), "arrow.counterclockwise");
            // Restart forgets the files and any notice before going back to the welcome page.
            action.Click += (_, _) =>
            {
                _paths.Clear();
                _message = null;
                Go(Stage.Welcome);
            };
        }
        return Kit.TopBar(Loc.L("碎纸机"), action);
    }

    // ── Choose ──────────────────────────────────────────────────────────────────

    private UIElement Welcome()
    {
        var column = Kit.Column();

        column.Children.Add(Ui.IllustrationView("shredder", 270, IllustrationMode.Idle));

        var title = Ui.Text(Loc.L("碎纸机"), 36, 1, weight: FontWeights.Bold);
        title.FontFamily = Ui.Display;
        title.CharacterSpacing = -14;
        column.Children.Add(Kit.Center(title, new Thickness(0, 2, 0, 0)));

        var detail = Ui.Text(Loc.L("直接删除不需要的文件，不经过回收站，删除后无法恢复。"), 17, 0.82);
        column.Children.Add(Kit.Center(detail, new Thickness(0, 10, 0, 0)));

        var add = Ui.FlowButton(Loc.L("选择文件…"), "plus");
        add.Click += async (_, _) => await PickAsync();
        column.Children.Add(Kit.Center(add, new Thickness(0, 22, 0, 0)));
        column.Children.Add(Kit.Center(Ui.Text(Loc.L("也可以直接把文件拖进来"), 12, 0.5), new Thickness(0, 10, 0, 0)));

        // Shows a notice left by a failed or blocked shred, e.g. after removing files back to the
        // welcome page.
        if (_message is not null)
        {
            column.Children.Add(Kit.Center(Ui.Notice(_message, _messageKind), new Thickness(0, 14, 0, 0)));
        }

        var screen = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        screen.Children.Add(column);
        return screen;
    }

    private async Task PickAsync()
    {
        var picker = new FileOpenPicker { FileTypeFilter = { "*" } };
        // Desktop WinUI pickers need an owner window handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(_window));
        var files = await picker.PickMultipleFilesAsync();
        // Only non-null results are added; Add ignores an empty selection.
        if (files is not null)
        {
            Add(files.Select(file => file.Path));
        }
    }

    // ── List ────────────────────────────────────────────────────────────────────

    private UIElement ListStage()
    {
        var column = new StackPanel { Spacing = 12, Padding = new Thickness(0, 0, 0, 12) };

        if (_message is not null)
        {
            column.Children.Add(Ui.Notice(_message, _messageKind));
        }
        column.Children.Add(Ui.Notice(Loc.L("轧碎会永久删除所选文件，且无法恢复。"), NoticeKind.Warning));

        var rows = new StackPanel();
        // Iterates over a copy of the list.
        foreach (var path in _paths.ToList())
        {
            rows.Children.Add(FileRow(path));
        }
        column.Children.Add(Ui.GlassCard(rows, 8));

        var add = Ui.FlowButton(Loc.L("添加更多…"), "plus", FlowKind.Secondary);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Click += async (_, _) => await PickAsync();
        column.Children.Add(add);

        return Kit.Scroll(column, maxWidth: 820);
    }

    private UIElement FileRow(string path)
    {
        var size = 0L;
        // The size shown falls back to zero when the file cannot be read.
        try { size = new FileInfo(path).Length; } catch (IOException) { } catch (UnauthorizedAccessException) { }

        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(8, 7, 8, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = new Grid { Width = 34, Height = 34 };
        badge.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = Ui.Br(Ui.Red, 0.16) });
        var fileIcon = Ui.Icon("file", 15, Ui.Br(Ui.Red), 2);
        fileIcon.HorizontalAlignment = HorizontalAlignment.Center;
        fileIcon.VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(fileIcon);
        grid.Children.Add(badge);

        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(Path.GetFileName(path), 13.5, 0.94, weight: FontWeights.Medium));
        var detail = Ui.Text(Ui.ShortPath(path), 11.5, 0.48);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(detail);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var sizeText = Ui.Number(ByteText.Format(size), 13, Ui.White(0.82));
        sizeText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(sizeText, 2);
        grid.Children.Add(sizeText);

        var remove = Ui.FlowIconButton("xmark", Loc.L("移除"));
        remove.Width = 28;
        remove.Height = 28;
        // Removing the last file returns to the welcome page; otherwise the list is rebuilt
        // without this row.
        remove.Click += (_, _) =>
        {
            _paths.Remove(path);
            Go(_paths.Count == 0 ? Stage.Welcome : Stage.List);
        };
        Grid.SetColumn(remove, 3);
        grid.Children.Add(remove);

        return grid;
    }

    // ── Progress / done ─────────────────────────────────────────────────────────

    private UIElement Shredding()
    {
        var column = Kit.Column();
        column.Children.Add(Ui.IllustrationView("shredder", 250, IllustrationMode.Working));
        var title = Ui.ShimmerText(Loc.L("正在轧碎…"), 26, FontWeights.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 14, 0, 0);
        column.Children.Add(title);
        // Initial text showing count and total size, which Tick replaces with found/total once
        // progress arrives.
        _count = Ui.Text(Loc.L("{0} 个文件 · {1}", _paths.Count, ByteText.Format(TotalBytes())), 14, 0.62);
        column.Children.Add(Kit.Center(_count, new Thickness(0, 12, 0, 0)));

        var screen = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        screen.Children.Add(column);
        return screen;
    }

    private UIElement Done()
    {
        var summary = _result!;
        var column = Kit.Column();
        column.Children.Add(Ui.IllustrationView("shredder", 250, IllustrationMode.Done));
        // The heading and the extra warning depend only on whether any file failed.
        var heading = Ui.Text(summary.Failed == 0 ? Loc.L("清理完毕") : Loc.L("部分文件没能销毁"), 30, 1, weight: FontWeights.Bold);
        heading.FontFamily = Ui.Display;
        heading.Margin = new Thickness(0, 8, 0, 0);
        column.Children.Add(Kit.Center(heading));
        column.Children.Add(Kit.Center(
            Ui.Text(Loc.L("已永久删除 {0} 个文件，释放 {1}。", summary.Deleted, ByteText.Format(summary.FreedBytes)), 16, 0.82),
            new Thickness(0, 8, 0, 0)));
        if (summary.Failed > 0)
        {
            column.Children.Add(Kit.Center(
                Ui.Notice(Loc.L("{0} 个文件没能删除，可能正在被其他程序使用。", summary.Failed), NoticeKind.Warning),
                new Thickness(0, 18, 0, 0)));
        }
        var screen = new Grid { Padding = new Thickness(0, 0, 0, 12) };
        screen.Children.Add(column);
        return screen;
    }

    // ── Shred ───────────────────────────────────────────────────────────────────

    private async Task ShredAsync()
    {
        // Starts only from the list page with files queued and a XamlRoot to host the dialog.
        if (_current != Stage.List || _paths.Count == 0 || _frame.XamlRoot is not { } root)
        {
            return;
        }

        // A non-null activation prompt blocks the run; it is shown as a notice on the rebuilt list
        // without opening the dialog.
        if (AppServices.ActivationPrompt() is { } activationPrompt)
        {
            _message = activationPrompt;
            _messageKind = NoticeKind.Warning;
            Go(Stage.List);
            return;
        }

        var dialog = new ModalDialog(root, Loc.L("永久删除不可恢复"), Loc.L("永久删除"), FlowKind.Destructive)
            .Message(Loc.L("将永久删除选中的 {0} 个文件（{1}）。这些文件不会移入回收站，删除后无法恢复。", _paths.Count, ByteText.Format(TotalBytes())));
        // The destructive button stays disabled until the acknowledgement checkbox is ticked, and
        // unticking disables it again.
        dialog.ConfirmEnabled = false;
        dialog.Body.Children.Add(Ui.FlowCheckbox(Loc.L("我已知晓：以上文件会被永久删除，无法恢复"), on => dialog.ConfirmEnabled = on));
        if (!await dialog.ShowAsync())
        {
            return;
        }

        // Order matters: the new Relay must exist before Go starts the timer, and the snapshot
        // lets the run work on a fixed copy of the list.
        _message = null;
        _relay = new Relay();
        // Any earlier token source is cancelled before being replaced.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var snapshot = _paths.ToList();
        Go(Stage.Shredding);

        try
        {
            _result = await Shredder.DestroyAsync(snapshot, _relay, _cts.Token);
            // If the page was released during the run, no list or screen is touched.
            if (_released)
            {
                return;
            }
            // The list is cleared only on success; on exceptions the paths stay so the user can
            // retry.
            _paths.Clear();
            Go(Stage.Done);
            JobNotifier.JobDone("shredder", Loc.L("已永久删除 {0} 项，释放 {1}。", _result.Deleted, ByteText.Format(_result.FreedBytes)));
        }
        catch (LicenseRequiredException)
        {
            _message = Loc.L("需要激活后才能销毁。");
            _messageKind = NoticeKind.Warning;
            AppServices.ShowUnlock();
            Go(Stage.List);
        }
        catch (Exception)
        {
            _message = Loc.L("没有完成，请稍后再试。");
            _messageKind = NoticeKind.Error;
            Go(Stage.List);
        }
    }
}
