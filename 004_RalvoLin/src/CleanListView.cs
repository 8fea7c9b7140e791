using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalvoLin.Engine;

namespace RalvoLin;

// The shared results view: a table of everything a scan found, grouped into collapsible folders. The user
// ticks what they want, and the count in the footer always matches what is selected.
//
// The whole table lives inside a single card. Folders start expanded, except when the result is large.
internal sealed class CleanListView : Grid
{
    /// <summary>
    /// Caps how many entry rows one expanded group creates. Entries past the cap get no row, but
    /// the group check box, the header check box and the footer still count them. For example, with
    /// 200 entries, 160 rows are shown and the note says 40 more.
    /// </summary>
    private const int EntryLimit = 160;

    private readonly ScanReport _report;
    private readonly bool _flat;
    private readonly HashSet<ScanGroup> _expanded = [];
    private readonly StackPanel _body = new();
    /// <summary>
    /// One closure per visible row and group header. Each keeps its row's controls in sync with the
    /// entries' Selected flags. The list is cleared on every Rebuild, so closures never point at
    /// rows that were thrown away.
    /// </summary>
    private readonly List<Action> _updaters = [];

    private readonly TextBlock _footerLeft = Ui.Text("", 11.5, 0.6);
    private readonly TextBlock _footerRight = Ui.Text("", 11.5, 0.6);
    private readonly Ui.CheckMark _all = new(18);
    /// <summary>The leading cell of each visible entry row, by path: its check box, or during a
    /// cleanup the entry's pending, done or failed mark.</summary>
    private readonly Dictionary<string, Grid> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>How many finished entries of the running cleanup are already marked.</summary>
    private int _finished;

    private bool _locked;
    public event Action? Changed;

    /// <param name="flat">Hide the group header rows and show the entries as one plain list.</param>
    public CleanListView(ScanReport report, bool flat = false)
    {
        _report = report;
        _flat = flat;

        // Large results start collapsed so the list is scannable on its own; small ones are worth opening up.
        int total = report.Groups.Sum(group => group.Entries.Count);
        // With 90 entries or fewer, every group opens. With 91 or more, only the first group opens
        // and the rest show as headers.
        if (total <= 90)
        {
            foreach (ScanGroup group in report.Groups)
            {
                _expanded.Add(group);
            }
        }
        else if (report.Groups.Count > 0)
        {
            _expanded.Add(report.Groups[0]);
        }

        // In flat mode the first group is also marked expanded. The body shows entries in flat
        // mode whatever this set holds.
        if (flat && report.Groups.Count > 0)
        {
            _expanded.Add(report.Groups[0]);
        }

        // The body scrolls between the fixed header and footer; a short result keeps the card short.
        VerticalAlignment = VerticalAlignment.Top;
        var card = new Grid();
        UIElement[] parts =
        [
            Header(), Divider(),
            new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Divider(), Footer(),
        ];
        foreach (UIElement part in parts)
        {
            card.RowDefinitions.Add(new RowDefinition { Height = part is ScrollViewer ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow((FrameworkElement)part, card.Children.Count);
            card.Children.Add(part);
        }

        Children.Add(new Border
        {
            Background = Ui.Black(0.16),
            BorderBrush = Ui.White(0.12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = card,
        });

        // Fills the body and sets the header mark and footer text before the control is first
        // shown.
        Rebuild();
    }

    /// <summary>Greys out and stops accepting clicks, without changing what is selected.</summary>
    public bool Locked
    {
        get => _locked;
        set
        {
            _locked = value;
            Opacity = value ? 0.82 : 1;
            // Turning off hit testing blocks every row, group and header click at once. Selection
            // and the Changed event are left untouched while locked.
            IsHitTestVisible = !value;
        }
    }

    private static Border Divider() => new() { Height = 1, Background = Ui.White(0.07) };

    // Rows and the header use the same three-column geometry and the same column widths, so the grouping
    // lines up down the whole table rather than each row inventing its own arrangement.
    private Grid Columns(FrameworkElement leading, FrameworkElement name, FrameworkElement? size, double height)
    {
        var grid = new Grid { Height = height, Padding = new Thickness(16, 0, 16, 0), ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });

        grid.Children.Add(leading);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        if (size is not null)
        {
            size.HorizontalAlignment = HorizontalAlignment.Right;
        }

        Grid.SetColumn(size, 2);
        grid.Children.Add(size);

        leading.VerticalAlignment = VerticalAlignment.Center;
        name.VerticalAlignment = VerticalAlignment.Center;
        size?.VerticalAlignment = VerticalAlignment.Center;
        return grid;
    }

    private UIElement Header()
    {
        // Left-aligned: the rows below begin at the same x, so the checkbox column reads as one unit
        // rather than a header floating above rows that start further left.
        _all.HorizontalAlignment = HorizontalAlignment.Left;
        var allButton = Ui.PlainButton(_all, new CornerRadius(4), Ui.Br(Windows.UI.Color.FromArgb(0, 0, 0, 0)));
        allButton.HorizontalAlignment = HorizontalAlignment.Left;
        allButton.Click += (_, _) =>
        {
            IReadOnlyList<ScanEntry> every = Selectable(_report.Groups.SelectMany(group => group.Entries));
            // Flipping follows one rule: if every entry is already ticked, all are cleared;
            // otherwise all are ticked. With no entries, All is true, so the result is "clear",
            // which changes nothing.
            bool value = !every.All(entry => entry.Selected);
            foreach (ScanEntry entry in every)
            {
                entry.Selected = value;
            }

            UpdateAll();
            Changed?.Invoke();
        };
        ToolTipService.SetToolTip(allButton, Loc.L("全选"));

        return Columns(allButton, Label(Loc.L("清理项目")), Label(Loc.L("大小")), 34);
    }

    private static TextBlock Label(string text) => Ui.Text(text, 10.5, 0.42, FontWeights.SemiBold);

    private UIElement Footer()
    {
        var footer = new Grid { Height = 34, Padding = new Thickness(16, 0, 16, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _footerLeft.VerticalAlignment = VerticalAlignment.Center;
        _footerRight.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_footerLeft);
        Grid.SetColumn(_footerRight, 1);
        footer.Children.Add(_footerRight);
        return footer;
    }

    /// <summary>Skipped entries are shown for what they are, but can never be ticked.</summary>
    private static List<ScanEntry> Selectable(IEnumerable<ScanEntry> entries) => entries.Where(entry => !entry.Skipped).ToList();

    private static Ui.CheckState StateOf(IEnumerable<ScanEntry> entries)
    {
        IList<ScanEntry> list = Selectable(entries);
        if (list.Count == 0)
        {
            return Ui.CheckState.Off;
        }

        int selected = list.Count(entry => entry.Selected);
        // For example, 3 of 5 selected gives Mixed, 5 of 5 gives On and 0 gives Off. An empty
        // group is Off rather than On.
        return selected == 0 ? Ui.CheckState.Off
            : selected == list.Count ? Ui.CheckState.On
            : Ui.CheckState.Mixed;
    }

    private void UpdateAll()
    {
        foreach (Action update in _updaters)
        {
            update();
        }

        Refresh();
    }

    public void Rebuild()
    {
        _body.Children.Clear();
        _updaters.Clear();
        _slots.Clear();

        // This covers both no groups and groups that are all empty. The loop below then adds
        // nothing, because empty groups are skipped along with their dividers.
        if (_report.Groups.Sum(group => group.Entries.Count) == 0)
        {
            _body.Children.Add(Ui.EmptyState("checkmark.circle", Loc.L("没有可清理的内容"), Loc.L("这里已经很干净了。")));
        }

        foreach (ScanGroup group in _report.Groups)
        {
            if (group.Entries.Count == 0)
            {
                continue;
            }

            // In flat mode, no group header exists, so there is no group check box or expand
            // toggle. Entries can only be ticked one by one or through the header.
            if (!_flat)
            {
                _body.Children.Add(GroupRow(group));
            }

            // Flat mode always shows the files — with the folder rows hidden there would otherwise be
            // nothing to look at.
            if (_flat || _expanded.Contains(group))
            {
                foreach (ScanEntry entry in group.Entries.Take(EntryLimit))
                {
                    _body.Children.Add(EntryRow(group, entry));
                }

                if (group.Entries.Count > EntryLimit)
                {
                    var more = Ui.Text(Loc.L("还有 {0} 项，会按各自的勾选一起处理。", group.Entries.Count - EntryLimit), 11.5, 0.5);
                    more.Margin = new Thickness(50, 6, 16, 10);
                    _body.Children.Add(more);
                }
            }

            _body.Children.Add(Divider());
        }

        Refresh();
    }

    private void Refresh()
    {
        var every = _report.Groups.SelectMany(group => group.Entries).ToList();
        _all.Set(StateOf(every));

        int selected = every.Count(entry => entry.Selected);
        // The count covers all entries, including those past EntryLimit that have no row.
        _footerLeft.Text = selected == 0
            ? Loc.L("未选择项目")
            : Loc.L("已选 {0} / {1} 项", selected, every.Count);
        _footerRight.Text = Loc.L("共 {0}", ByteText.Format(every.Sum(entry => entry.Bytes)));
    }

    private UIElement GroupRow(ScanGroup group)
    {
        var mark = new Ui.CheckMark(18);
        mark.Set(StateOf(group.Entries));

        var check = Ui.PlainButton(mark, new CornerRadius(4), Ui.Br(Windows.UI.Color.FromArgb(0, 0, 0, 0)));
        check.HorizontalAlignment = HorizontalAlignment.Left;
        check.Click += (_, _) =>
        {
            bool value = !Selectable(group.Entries).All(entry => entry.Selected);
            foreach (ScanEntry entry in Selectable(group.Entries))
            {
                entry.Selected = value;
            }

            UpdateAll();
            Changed?.Invoke();
        };

        _updaters.Add(() => mark.Set(StateOf(group.Entries)));

        var identity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        identity.VerticalAlignment = VerticalAlignment.Center;
        identity.Children.Add(Ui.Text(group.Title, 12.5, 0.94, FontWeights.SemiBold));
        identity.Children.Add(Ui.Badge(Loc.L("{0} 项", group.Entries.Count)));
        Ui.IconView chevron = Ui.Icon(_expanded.Contains(group) ? "chevron.down" : "chevron.right", 11, Ui.White(0.4), 2.6);
        identity.Children.Add(chevron);

        var size = Ui.Number(ByteText.Format(group.Entries.Sum(entry => entry.Bytes)), 12.5, Ui.White(0.88));
        Grid row = Columns(check, identity, size, 40);

        // The whole row toggles expansion except the check box, which owns its own click.
        var host = Ui.PlainButton(row, new CornerRadius(0), Ui.White(0.03), null, new Thickness(0));
        host.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        host.HorizontalAlignment = HorizontalAlignment.Stretch;
        host.PointerEntered += (_, _) => host.Background = Ui.White(0.07);
        host.PointerExited += (_, _) => host.Background = Ui.White(0.03);
        host.Click += (_, _) =>
        {
            // Remove returns false when the group was collapsed, so this one branch toggles the
            // state both ways.
            if (!_expanded.Remove(group))
            {
                _expanded.Add(group);
            }

            // Expanding or collapsing adds or removes rows, so the body is rebuilt. Only ticking
            // updates rows in place.
            Rebuild();
        };

        return host;
    }

    private UIElement EntryRow(ScanGroup group, ScanEntry entry)
    {
        var mark = new Ui.CheckMark(18);
        mark.Set(entry.Selected ? Ui.CheckState.On : Ui.CheckState.Off);

        var slot = new Grid();
        slot.Children.Add(mark);
        _slots[entry.Path] = slot;

        var path = Ui.Text(entry.Title ?? Ui.ShortPath(entry.Path), 12.5, entry.Selected ? 0.88 : 0.5);

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (!string.IsNullOrEmpty(entry.IconPath))
        {
            line.Children.Add(ShellIcon.View(entry.IconPath, entry.Title ?? "", 18));
        }

        line.Children.Add(path);
        foreach (UIElement flag in Flags(entry))
        {
            line.Children.Add(flag);
        }

        var name = new StackPanel { Spacing = 2 };
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Padding = new Thickness(0, 5, 0, 5);
        name.Children.Add(line);
        // A titled entry shows its path below; otherwise the detail line appears only when it adds
        // something beyond the path already shown above it.
        string? below = entry.Title is not null ? Ui.ShortPath(entry.Path) : entry.Detail;
        if (!string.IsNullOrEmpty(below) && below != entry.Path)
        {
            name.Children.Add(Ui.Text(below, 11, 0.42));
        }

        var size = Ui.Number(ByteText.Format(entry.Bytes), 12.5, Ui.White(entry.Selected ? 0.82 : 0.45), FontWeights.Medium);

        _updaters.Add(() =>
        {
            mark.Set(entry.Selected ? Ui.CheckState.On : Ui.CheckState.Off);
            path.Foreground = Ui.White(entry.Selected ? 0.88 : 0.5);
            size.Foreground = Ui.White(entry.Selected ? 0.82 : 0.45);
        });

        // NaN height lets the row grow when a detail line is present. MinHeight keeps rows without
        // one at a steady size.
        Grid row = Columns(slot, name, size, double.NaN);
        row.MinHeight = 38;

        // The transparent background still takes pointer input, so the whole row width is
        // clickable, not just the text.
        var host = Ui.PlainButton(row, new CornerRadius(0), Ui.Br(Windows.UI.Color.FromArgb(0, 0, 0, 0)));
        host.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        host.HorizontalAlignment = HorizontalAlignment.Stretch;
        host.PointerEntered += (_, _) => host.Background = Ui.White(0.04);
        host.PointerExited += (_, _) => host.Background = Ui.Br(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        host.Click += (_, _) =>
        {
            if (entry.Skipped)
            {
                return;
            }

            entry.Selected = !entry.Selected;
            // Ticking does not rebuild. The updaters repaint this row, its group's mixed state and
            // the header, so the rows stay where they are.
            UpdateAll();
            Changed?.Invoke();
        };

        ToolTipService.SetToolTip(host, entry.Path);
        return host;
    }

    /// <summary>Why an entry stands apart: its badge (in use, waiting on rights), and what removing
    /// it cannot undo, explained when the pointer rests on the mark.</summary>
    private static IEnumerable<UIElement> Flags(ScanEntry entry)
    {
        if (entry.Badge is not null)
        {
            yield return Flag(Ui.Badge(Loc.L(entry.Badge), entry.Skipped ? Ui.Gold : Ui.Green), null);
        }

        if (entry.Reinstall)
        {
            yield return Flag(Ui.Badge(Loc.L("需重装"), Ui.Orange), Loc.L("删除后，对应项目需要重新安装依赖或重新构建才能运行。"));
        }

        if (entry.Risk is not null)
        {
            yield return Flag(Ui.Badge(Loc.L("有风险"), Ui.Red), entry.Risk);
        }
    }

    private static Border Flag(Border badge, string? tip)
    {
        badge.VerticalAlignment = VerticalAlignment.Center;
        if (tip is not null)
        {
            ToolTipService.SetToolTip(badge, tip);
        }

        return badge;
    }

    /// <summary>Locks the table and marks each entry the cleanup will take as pending.</summary>
    public void BeginCleaning()
    {
        Locked = true;
        _finished = 0;
        foreach (ScanEntry entry in _report.Groups.SelectMany(group => group.Entries))
        {
            if (entry.Selected && !entry.Skipped)
            {
                Mark(entry.Path, TableParts.PendingDot());
            }
        }
    }

    /// <summary>Marks each entry the cleanup has finished: a check when it went, a cross when not.</summary>
    public void UpdateCleaning(Relay relay)
    {
        foreach (ScanProgress step in relay.RowsFrom(_finished))
        {
            _finished++;
            if (step.Failed is { } failed)
            {
                Mark(step.Path, failed ? Ui.Icon("xmark.circle", 15, Ui.Br(Ui.Red), 2) : TableParts.CheckBadge());
            }
        }
    }

    private void Mark(string path, FrameworkElement mark)
    {
        if (!_slots.TryGetValue(path, out Grid? slot))
        {
            return;
        }

        mark.HorizontalAlignment = HorizontalAlignment.Left;
        mark.VerticalAlignment = VerticalAlignment.Center;
        slot.Children.Clear();
        slot.Children.Add(mark);
    }
}
