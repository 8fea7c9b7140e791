/*
 * Builds the shared WinUI pieces for the large-file and duplicate review pages: welcome and
 * finished layouts, a debounced search field, sort and removal-mode dropdowns, a right-click file
 * menu, relative-date text, the removal confirmation dialog, and a loop that removes files one by
 * one. Every member is static, and the class keeps no state between calls. The current sort index,
 * the chosen mode and the reaction to each pick all come from the page through delegates. Remove
 * reports progress in thousandths and returns a RemoveOutcome holding the removed paths, the
 * failed items and whether a stop ended the loop early. RemoveOutcome derives its summary text and
 * notice kind from those values.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

using RalvoLin.Engine;

namespace RalvoLin;

/// <summary>How chosen files leave the disk: to the recycle bin (the default) or for good.</summary>
enum RemoveMode { Recycle, Permanent }

/// Shared presentation for the large-file and duplicate reviews: sort choices and the
/// remove-confirmation wording. Each page owns its own data and state.
static class FileReview
{
    /// <summary>
    /// Any mode other than Permanent gets the recycle-bin caption.
    /// </summary>
    public static string ModeTitle(RemoveMode mode) => mode == RemoveMode.Permanent ? Loc.L("立即移除") : Loc.L("移到回收站");

    /// Centers a content/illustration pair as one group on the page.
    public static Grid SideBySide(FrameworkElement left, FrameworkElement right)
    {
        // Both columns are Auto, so each side takes its natural width. MaxWidth caps the pair, and
        // the centering keeps the two sides together as one group instead of spreading them to the
        // edges.
        var grid = new Grid { ColumnSpacing = 44, MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(32, 0, 32, 40) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        // The left element is not given a column, so it stays in column 0 by default.
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// The friendly welcome block shown before a scan starts.
    public static StackPanel WelcomeText(string title, string subtitle)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 430 };  // Auto: SideBySide column 0
        var heading = Ui.Text(title, 36, 1, FontWeights.Bold);
        heading.FontFamily = Ui.Display;
        // CharacterSpacing is measured in thousandths of an em, so -14 tightens the large heading
        // only slightly.
        heading.CharacterSpacing = -14;
        stack.Children.Add(heading);
        var note = Ui.Text(subtitle, 17, 0.78, null, true);
        note.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(note);
        return stack;
    }

    /// <summary>
    /// Builds one benefit row: the icon sits in a fixed 40-pixel column and the title and detail
    /// wrap in the star column. The top value is the gap above the row, which lets callers stack
    /// several rows with their own spacing.
    /// </summary>
    public static UIElement Benefit(string title, string detail, string icon, double top)
    {
        var row = new Grid { ColumnSpacing = 16, Margin = new Thickness(0, top, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var art = Ui.Icon(icon, 26, Ui.White(0.62), 1.5);
        art.VerticalAlignment = VerticalAlignment.Top;
        art.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(art);

        var copy = new StackPanel { Spacing = 4 };
        copy.Children.Add(Ui.Text(title, 17, 1, FontWeights.Medium));
        copy.Children.Add(Ui.Text(detail, 13.5, 0.66, null, true));
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        return row;
    }

    /// <summary>
    /// When width is null the border takes its width from the surrounding layout. The TextBox
    /// starts with query so an existing filter survives a rebuild.
    /// </summary>
    public static Border SearchField(string query, Action<string> changed, double? width)
    {
        var grid = new Grid { ColumnSpacing = 7, Height = 28 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glass = Ui.Icon("magnifyingglass", 12, Ui.White(0.6), 2.2);
        glass.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(glass);
        var box = new TextBox
        {
            PlaceholderText = Loc.L("搜索"), Height = 28, MinHeight = 0, BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 0), FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            Text = query
        };
        UninstallPage.StyleSearch(box);
        // The page's callback receives trimmed text, so leading or trailing spaces never reach its
        // filter. Each keystroke goes through SearchDebounce, with 200 as its delay argument,
        // rather than calling changed directly.
        var apply = new SearchDebounce(box.DispatcherQueue, () => changed(box.Text.Trim()), 200);
        box.TextChanged += (_, _) => apply.Trigger();
        // Cancelling on Unloaded stops a pending debounce from being left running after the box
        // has left the tree.
        box.Unloaded += (_, _) => apply.Cancel();
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        var border = new Border
        {
            Height = 28, Background = Ui.Black(0.16), BorderBrush = Ui.White(0.12), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 0, 10, 0), Child = grid
        };
        if (width is { } w) border.Width = w;
        return border;
    }

    /// <summary>
    /// The current delegate is read each time the label or flyout is built, so both follow the
    /// page's state instead of a snapshot. It must return a valid index into titles, or the indexer
    /// throws. The caption delegate changes only the button label; the flyout rows show the raw
    /// titles.
    /// </summary>
    public static Button SortMenu(string[] titles, Func<int> current, Action<int> choose, Func<string, string>? caption = null)
    {
        caption ??= title => title;
        var label = Ui.Text("", 12.5, 0.75);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(label);
        var chevron = Ui.Icon("chevron.down", 9, Ui.White(0.75), 3);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(chevron);
        // A transparent brush is used instead of no background, so leaving the pointer restores
        // the same look the button was created with.
        var clear = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        var button = Ui.PlainButton(content, new CornerRadius(8), Ui.Br(clear), null, new Thickness(8, 5, 8, 5));
        button.PointerEntered += (_, _) => button.Background = Ui.White(0.07);
        button.PointerExited += (_, _) => button.Background = Ui.Br(clear);

        void Refresh() => label.Text = caption(titles[current()]);

        Flyout MakeFlyout()
        {
            var flyout = ScopePicker.MenuFlyout(FlyoutPlacementMode.Bottom);
            var stack = new StackPanel { Spacing = 2, Width = 150 };
            for (var i = 0; i < titles.Length; i++)
            {
                // A for-loop variable is shared by every iteration, so each row's lambda needs its
                // own copy. Otherwise every row would choose titles.Length.
                var index = i;
                // MakeFlyout reads current() only when it builds the rows, so after choose the
                // flyout is rebuilt to move the selected mark. choose runs first so that the
                // rebuild and Refresh see the new index.
                stack.Children.Add(ScopePicker.OptionRow(Ui.Text(titles[i], 13, 1, FontWeights.Medium),
                    current() == index, () => { choose(index); flyout.Hide(); button.Flyout = MakeFlyout(); Refresh(); }));
            }
            flyout.Content = stack;
            return flyout;
        }

        button.Flyout = MakeFlyout();
        Refresh();
        return button;
    }

    /// Removal mode as a dropdown (Permanent / Recycle); picking commits the mode immediately.
    public static Button ModeMenu(RemoveMode mode, Action<RemoveMode> choose)
    {
        var clear = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        var label = Ui.Text(ModeTitle(mode), 13, 0.85, FontWeights.Medium);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(label);
        var chevron = Ui.Icon("chevron.up.chevron.down", 9, Ui.White(0.85), 3);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(chevron);
        var button = Ui.PlainButton(content, new CornerRadius(8), Ui.Br(clear), null, new Thickness(8, 6, 8, 6));
        button.PointerEntered += (_, _) => button.Background = Ui.White(0.07);
        button.PointerExited += (_, _) => button.Background = Ui.Br(clear);
        // The flyout and its selected mark are built once from mode. Picking an item hides the
        // flyout and hands the new mode to choose.
        var flyout = ScopePicker.MenuFlyout(FlyoutPlacementMode.Top);
        var stack = new StackPanel { Spacing = 2, Width = 170 };
        foreach (var item in new[] { RemoveMode.Permanent, RemoveMode.Recycle })
        {
            var captured = item;
            stack.Children.Add(ScopePicker.OptionRow(Ui.Text(ModeTitle(item), 13, 1, FontWeights.Medium),
                mode == item, () => { flyout.Hide(); choose(captured); }));
        }
        flyout.Content = stack;
        button.Flyout = flyout;
        return button;
    }

    /// Right-click menu for a result row: open the containing folder / open the file.
    public static void AttachFileMenu(FrameworkElement element, string path)
    {
        // A new flyout is built on each right-tap, and it acts on the path captured when the menu
        // was attached.
        element.RightTapped += (_, args) =>
        {
            var flyout = ScopePicker.MenuFlyout(FlyoutPlacementMode.BottomEdgeAlignedLeft);
            var stack = new StackPanel { Spacing = 2, Width = 180 };
            stack.Children.Add(ScopePicker.OptionRow(
                Ui.Text(Loc.L("打开所在文件夹"), 13, 1, FontWeights.Medium), false,
                () => { flyout.Hide(); TableParts.Reveal(path); }));
            stack.Children.Add(ScopePicker.OptionRow(
                Ui.Text(Loc.L("打开"), 13, 1, FontWeights.Medium), false,
                () => { flyout.Hide(); Open(path); }));
            flyout.Content = stack;
            // The menu opens at the pointer position relative to the element, not at the element's
            // edge.
            flyout.ShowAt(element, new FlyoutShowOptions { Position = args.GetPosition(element) });
            // Marking the event handled keeps the right-tap from bubbling to handlers on ancestor
            // elements.
            args.Handled = true;
        };
    }

    /// Launches a path in the shell; a file gone by then (or a refused association) is harmless.
    public static void Open(string path)
    {
        // UseShellExecute makes the shell open the path with its associated app or folder view.
        // Only the three listed exception types are swallowed; any other exception still
        // propagates.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException) { }
    }

    /// <summary>
    /// Floors the elapsed days, so a future date gives a negative number and lands in the today
    /// branch. For example, 10 days passes the week check and gives 10/7 = 1 week, 29 days gives 4
    /// weeks, 45 days gives 45/30 = 1 month, and 400 days gives 400/365 = 1 year. The week check
    /// comes before the yesterday check, but it cannot swallow the one-day case.
    /// </summary>
    public static string RelativeDate(DateTime date)
    {
        var days = (int)Math.Floor((DateTime.Now - date).TotalDays);
        return days < 30 ? (days <= 0 ? Loc.L("今天") : days >= 7 ? Loc.L("{0} 周前", days / 7) : days == 1 ? Loc.L("昨天") : Loc.L("{0} 天前", days))
             : days < 365 ? Loc.L("{0} 个月前", days / 30)
             : Loc.L("{0} 年前", days / 365);
    }

    /// <summary>
    /// extra is appended to the body text as it stands, so any separator must come from the caller.
    /// The returned task is Ui.Confirm's own task.
    /// </summary>
    public static Task<bool> ConfirmRemove(XamlRoot root, RemoveMode mode, int count, long bytes, string extra = "")
    {
        var total = Loc.L("{0} 个项目（{1}）", count, ByteText.Format(bytes));
        var permanent = mode == RemoveMode.Permanent;
        return Ui.Confirm(root,
            permanent ? Loc.L("永久删除所选文件？") : Loc.L("移到回收站？"),
            (permanent ? Loc.L("将永久删除选中的 {0}，不会移入回收站，无法恢复。", total) : Loc.L("将选中的 {0} 移到回收站，清空回收站后才会释放空间。", total)) + extra,
            permanent ? Loc.L("永久删除") : Loc.L("移到回收站"),
            permanent);
    }

    /// <summary>
    /// Done uses the case-insensitive set built by Remove, so looking up a path that differs only
    /// in letter case still finds it.
    /// </summary>
    public sealed record RemoveOutcome(HashSet<string> Done, List<LargeFileItem> Failed, bool Stopped)
    {
        /// Summary of a removal that isn't a clean success: names the first failure and how many
        /// failed in all, or how many were handled before a stop. Null for a success.
        public string? Message => Failed.Count > 0
            ? Loc.L("未能处理“{0}”{1}：文件可能正在被其他程序使用，或没有权限。",
                Failed[0].Name, Failed.Count > 1 ? Loc.L("等 {0} 项", Failed.Count) : "")
            : Stopped ? Loc.L("已停止，已处理 {0} 项", Done.Count) : null;

        /// <summary>
        /// A warning appears only when something failed; a run that was stopped without failures
        /// stays at Info, just as Message reports failures ahead of a stop.
        /// </summary>
        public Ui.NoticeKind Kind => Failed.Count > 0 ? Ui.NoticeKind.Warning : Ui.NoticeKind.Info;
    }

    /// The parts of the busy view a page updates while a removal runs.
    public sealed class BusyView
    {
        public required UIElement Root { get; init; }
        public required TextBlock Title { get; init; }
        public required TextBlock Detail { get; init; }
        /// <summary>
        /// Caption is null whenever Busy was given no caption, so pages must check it before
        /// updating.
        /// </summary>
        public TextBlock? Caption { get; init; }
    }

    /// The centered figure and status shown while a removal runs.
    public static BusyView Busy(string illustration, string title, string detail, string? caption)
    {
        var stack = Kit.Column(0);
        stack.Children.Add(Ui.IllustrationView(Ui.IllustrationKey(illustration), 250, Ui.IllustrationMode.Working));
        var heading = Ui.ShimmerText(title, 27, FontWeights.Bold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 24, 0, 0);
        stack.Children.Add(heading);
        // The detail path is shortened by Ui.ShortPath, shown in a monospaced font, and cut with
        // an ellipsis past 560 pixels, so long paths keep a steady width.
        var file = Ui.Text(Ui.ShortPath(detail), 13, 0.48);
        // A comma-separated FontFamily is a fallback list, so Consolas is used where Cascadia Mono
        // is missing.
        file.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        file.MaxWidth = 560;
        file.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(Kit.Center(file, new Thickness(0, 14, 0, 0)));
        TextBlock? captionText = null;
        if (caption is not null)
        {
            captionText = Ui.Text(caption, 12.5, 0.62);
            stack.Children.Add(Kit.Center(captionText, new Thickness(0, 8, 0, 0)));
        }
        var root = new Grid { Padding = new Thickness(32, 0, 32, 40) };
        root.Children.Add(stack);
        return new BusyView { Root = root, Title = heading, Detail = file, Caption = captionText };
    }

    /// <summary>
    /// Shows the figures it is given; it computes neither bytes nor count. The gold message line
    /// appears only when message is non-null, and the button that calls showRemaining appears only
    /// when remainingTitle is non-null.
    /// </summary>
    public static UIElement Done(string illustration, RemoveMode mode, long bytes, int count, string? message, string? remainingTitle, Action showRemaining)
    {
        var text = new StackPanel { MaxWidth = 430, VerticalAlignment = VerticalAlignment.Center };  // Auto: SideBySide column 0
        var title = Ui.Text(Loc.L("清理完毕"), 32, 1, FontWeights.Bold);
        title.FontFamily = Ui.Display;
        text.Children.Add(title);
        var amount = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 18, 0, 0) };
        var check = Ui.Icon("checkmark.circle", 24, Ui.Br(Ui.Green), 1.6);
        check.VerticalAlignment = VerticalAlignment.Center;
        amount.Children.Add(check);
        amount.Children.Add(Ui.Number(ByteText.Format(bytes), 22, Ui.White(1), FontWeights.Bold));
        var unit = Ui.Text(mode == RemoveMode.Permanent ? Loc.L("已移除") : Loc.L("已移到回收站"), 15, 0.78);
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        unit.Margin = new Thickness(0, 0, 0, 2);
        amount.Children.Add(unit);
        text.Children.Add(amount);
        var detail = Ui.Text(mode == RemoveMode.Permanent ? Loc.L("共 {0} 个项目，已永久删除。", count) : Loc.L("共 {0} 个项目。清空回收站后才会释放磁盘空间。", count), 13, 0.6, null, true);
        detail.Margin = new Thickness(0, 10, 0, 0);
        text.Children.Add(detail);
        if (message is not null)
        {
            var notice = Ui.Text(message, 13.5, 1, null, true);
            notice.Foreground = Ui.Br(Ui.Gold);
            notice.Margin = new Thickness(0, 12, 0, 0);
            text.Children.Add(notice);
        }
        if (remainingTitle is not null)
        {
            var remaining = Ui.FlowButton(remainingTitle, "list.bullet", Ui.FlowKind.Secondary);
            remaining.HorizontalAlignment = HorizontalAlignment.Left;
            remaining.Margin = new Thickness(0, 24, 0, 0);
            remaining.Click += (_, _) => showRemaining();
            text.Children.Add(remaining);
        }
        return SideBySide(text, Ui.IllustrationView(Ui.IllustrationKey(illustration), 270, Ui.IllustrationMode.Done));
    }

    /// Removes the chosen files. Files are removed one at a time so a file that won't remove
    /// never sinks the whole operation.
    public static RemoveOutcome Remove(IReadOnlyList<LargeFileItem> targets, RemoveMode mode,
        CancellationToken token, Action<int> progressMilli)
    {
        // Paths are compared ignoring case, so two paths that differ only in letter case count as
        // one.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failed = new List<LargeFileItem>();
        var stopped = false;
        // One ScanContext is shared by every per-file Remover call in this run.
        var context = new ScanContext();
        for (var i = 0; i < targets.Count; i++)
        {
            // When a stop is seen before file i, that file and every later one appear in neither
            // done nor failed; only stopped records that they were skipped.
            if (token.IsCancellationRequested) { stopped = true; break; }
            var item = targets[i];
            // Each target is wrapped as a single selected entry, so Remover handles exactly this
            // one file per call.
            var entry = new ScanEntry { Path = item.Path, Bytes = item.Bytes, Selected = true };
            // Each removal runs to its own end: a stop between files is what `token` is for,
            // checked above.
            var result = mode == RemoveMode.Recycle
                ? Remover.Recycle([entry], context, null, CancellationToken.None)
                : Remover.Delete([entry], context, null, CancellationToken.None, true);
            // A file counts as done only when Remover reports no failures and at least one
            // deletion. A result with zero deletions lands in failed even without a reported
            // failure.
            if (result is { Failed: 0, Deleted: > 0 }) done.Add(item.Path);
            else failed.Add(item);
            // Progress is in thousandths of the list. For example, after 3 of 8 targets it reports
            // 3*1000/8 = 375. An empty list never enters the loop, so it makes no progress call
            // and returns an empty outcome.
            progressMilli((int)((i + 1) * 1000.0 / targets.Count));
        }
        return new RemoveOutcome(done, failed, stopped);
    }
}
