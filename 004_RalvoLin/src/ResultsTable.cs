using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalvoLin.Engine;
using UiBrush = Microsoft.UI.Xaml.Media.Brush;
using UiColor = Windows.UI.Color;

namespace RalvoLin;

// The shared results view: a table of everything a scan found, grouped into collapsible folders. The user
// ticks what they want, and the count in the footer always matches what is selected.
//
// The whole table lives inside a single card. Folders start expanded, except when the result is large.
internal sealed class ResultsTable : Grid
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
    private readonly System.Collections.Generic.List<Action> _updaters = [];

    private readonly TextBlock _footerLeft = Ui.Text("", 11.5, 0.6);
    private readonly TextBlock _footerRight = Ui.Text("", 11.5, 0.6);
    private readonly Ui.CheckMark _all = new(18);

    private bool _locked;
    public event Action? Changed;

    /// <param name="flat">Hide the group header rows and show the entries as one plain list.</param>
    public ResultsTable(ScanReport report, bool flat = false)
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

        var card = new StackPanel();
        card.Children.Add(Header());
        card.Children.Add(Divider());
        card.Children.Add(_body);
        card.Children.Add(Divider());
        card.Children.Add(Footer());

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
            IReadOnlyList<ScanEntry> every = _report.Groups.SelectMany(group => group.Entries).ToList();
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

    private static Ui.CheckState StateOf(IEnumerable<ScanEntry> entries)
    {
        // Materialised once, so Count and the Selected scan don't enumerate a lazy sequence twice.
        IList<ScanEntry> list = entries as IList<ScanEntry> ?? entries.ToList();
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
            bool value = !group.Entries.All(entry => entry.Selected);
            foreach (ScanEntry entry in group.Entries)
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

        var path = Ui.Text(Ui.ShortPath(entry.Path), 12.5, entry.Selected ? 0.88 : 0.5);

        var name = new StackPanel { Spacing = 2 };
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Padding = new Thickness(0, 5, 0, 5);
        name.Children.Add(path);
        // The detail line appears only when it adds something beyond the path already shown above
        // it.
        if (!string.IsNullOrEmpty(entry.Detail) && entry.Detail != entry.Path)
        {
            name.Children.Add(Ui.Text(entry.Detail, 11, 0.42));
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
        Grid row = Columns(mark, name, size, double.NaN);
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
            entry.Selected = !entry.Selected;
            // Ticking does not rebuild. The updaters repaint this row, its group's mixed state and
            // the header, so the rows stay where they are.
            UpdateAll();
            Changed?.Invoke();
        };

        ToolTipService.SetToolTip(host, entry.Path);
        return host;
    }
}
