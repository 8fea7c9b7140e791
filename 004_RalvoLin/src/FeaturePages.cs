/*
 * Builds the app's feature pages from a string id. Most ids map to page objects that expose a Root
 * element, and the status and settings pages are built here from local closures. The status page
 * rebuilds all of its content from a StatusEngine snapshot on each refresh, driven by a dispatcher
 * timer that is stopped on Unloaded and restarted on Loaded. The settings page shows the license
 * state and subscribes to AppServices change notifications only while loaded. Shared helpers style
 * text boxes and center their text vertically after layout, using a static set so only one
 * centering pass per box is pending, and build the settings cards.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.UI;
using RalvoLin.Activation;
using RalvoLin.Engine;
using WinRT.Interop;

namespace RalvoLin;

using static Kit;
using static Ui;

static class FeaturePages
{
    public static UIElement Create(string id, Window window)
    {
        switch (id)
        {
            case "clean":
                // Each delegate constructs its own SmartCleanEngine over the current catalog, so
                // preview and clean do not share an engine instance. The report produced by the
                // preview is what gets passed back into CleanAsync.
                return new CleanFlow(new(
                    "clean", Loc.L("智能清理"), Loc.L("清理临时文件、缓存和回收站。"), "sparkles",
                    Cyan, Blue,
                    (progress, token) => new SmartCleanEngine(AppServices.Current.Catalog).PreviewAsync(new(), progress, token),
                    (report, progress, token) => new SmartCleanEngine(AppServices.Current.Catalog).CleanAsync(report, new(), progress, token),
                    Authorize: AdminClean.ScanAsync)).Root;
            case "work":
                return new WorkCleanPage().Root;
            case "game":
                return new GameCleanPage().Root;
            case "analyze":
                return new SpaceLensPage(window).Root;
            case "large":
                return new LargeFilesPage(window).Root;
            case "duplicates":
                return new DuplicatesPage(window).Root;
            case "uninstall":
                return new UninstallPage().Root;
            case "optimize":
                return new OptimizeFlow().Root;
            case "status":
                return StatusPage(window);
            case "shredder":
                return new ShredderFlow(window).Root;
            case "settings":
                return SettingsPage();
            default:
                // An unknown id yields an empty Grid rather than an exception.
                return new Grid();
        }
    }

    static UIElement StatusPage(Window window)
    {
        var body = new StackPanel { Spacing = 14, Padding = new(0, 0, 0, 24) };
        // Each call clears the body and rebuilds every card from a fresh snapshot, so no element
        // from an earlier refresh survives.
        void Refresh()
        {
            StatusSnapshot snapshot;
            // On a read failure the body holds only the error notice until a later refresh
            // succeeds.
            try { snapshot = StatusEngine.Read(); }
            catch (Exception) { body.Children.Clear(); body.Children.Add(Notice(Loc.L("读取失败，请稍后再试。"), NoticeKind.Error)); return; }
            body.Children.Clear();

            // Disk pressure is the fullest drive's percentage. For drives at 40 of 100 and 95 of
            // 100 the value is 95. A zero-total drive counts as 0, and having no drives gives 0.
            double used = snapshot.Drives.Count == 0 ? 0
                : snapshot.Drives.Max(drive => drive.Total == 0 ? 0 : drive.Used * 100.0 / drive.Total);
            // The badge is good only when all three values are under their limits. CPU at 85 or
            // above already counts as needing attention.
            bool fine = snapshot.CpuPercent < 85 && snapshot.MemoryPercent < 90 && used < 92;

            // 本机概览
            var head = new Grid { ColumnSpacing = 14 };
            head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            head.Children.Add(CategoryTile("desktopcomputer", Blue, Purple, 46));
            var deviceText = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            deviceText.Children.Add(Text(Environment.MachineName, 16, 1, FontWeights.SemiBold));
            deviceText.Children.Add(Text(Loc.L("已开机 {0} · 更新于刚刚", Uptime(snapshot.Uptime)), 12, 0.56));
            Grid.SetColumn(deviceText, 1);
            head.Children.Add(deviceText);
            var badge = Badge(fine ? Loc.L("状态良好") : Loc.L("需要留意"), fine ? Green : Gold);
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 2);
            head.Children.Add(badge);
            body.Children.Add(GlassCard(head));

            // 四项指标等分；开机时长是无阈值数字,没有状态色
            var stats = new Grid { ColumnSpacing = 12 };
            // The battery cell shows a dash and the no-battery text when BatteryPercent is null.
            // The uptime cell passes no highlight colour.
            List<UIElement> cells =
            [
                Stat(Loc.L("处理器"), $"{snapshot.CpuPercent:0}%", Loc.L("整体使用率"), snapshot.CpuPercent > 85 ? Gold : null),
                Stat(Loc.L("内存"), $"{snapshot.MemoryPercent:0}%",
                    ByteText.Format((long)snapshot.MemoryUsed) + " / " + ByteText.Format((long)snapshot.MemoryTotal),
                    snapshot.MemoryPercent > 90 ? Gold : null),
                Stat(Loc.L("电池"), snapshot.BatteryPercent is { } battery ? battery + "%" : "—",
                    snapshot.BatteryPercent is null ? Loc.L("没有电池")
                        : snapshot.OnAc ? Loc.L("正在充电") : Loc.L("使用电池")),
                Stat(Loc.L("开机时长"), Uptime(snapshot.Uptime))
            ];
            // Each cell gets its own equal star column, so the column count follows the number of
            // cells.
            for (int index = 0; index < cells.Count; index++)
            {
                stats.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                // Grid.SetColumn takes a FrameworkElement, hence the cast from UIElement.
                Grid.SetColumn((FrameworkElement)cells[index], index);
                stats.Children.Add(cells[index]);
            }
            body.Children.Add(stats);

            if (snapshot.Drives.Count > 0)
            {
                var drives = new StackPanel { Spacing = 12 };
                drives.Children.Add(Text(Loc.L("磁盘"), 13, 0.62, FontWeights.SemiBold));
                foreach (var drive in snapshot.Drives)
                {
                    // Ratio runs from 0 to 1. The bar turns gold only above 0.9, so 450 used of
                    // 500 (exactly 0.9) stays cyan.
                    double ratio = drive.Total == 0 ? 0 : (double)drive.Used / drive.Total;
                    var row = new StackPanel { Spacing = 6 };
                    var line = new Grid();
                    line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    line.Children.Add(Text(drive.Name, 13.5, 0.94, FontWeights.Medium));
                    var amount = Number(Loc.L("已用 {0} / {1}", ByteText.Format(drive.Used), ByteText.Format(drive.Total)), 12.5, White(0.72), FontWeights.Medium);
                    Grid.SetColumn(amount, 1);
                    line.Children.Add(amount);
                    row.Children.Add(line);
                    row.Children.Add(new FlowProgress(ratio > 0.9 ? Gold : Cyan) { Value = ratio });
                    drives.Children.Add(row);
                }
                body.Children.Add(GlassCard(drives));
            }

            if (snapshot.Processes.Count > 0)
            {
                var leaders = new StackPanel { Spacing = 0 };
                var heading = Text(Loc.L("占用内存较多的程序"), 13, 0.62, FontWeights.SemiBold);
                heading.Margin = new(0, 0, 0, 6);
                leaders.Children.Add(heading);
                // Bars are scaled against the largest working set, so the top process fills its
                // bar. With a top of 2 GB, a 500 MB process shows 0.25. Math.Max(1, …) keeps the
                // divisor nonzero when every working set is 0.
                long topMemory = Math.Max(1, snapshot.Processes.Max(process => process.WorkingSet));
                foreach (var process in snapshot.Processes)
                {
                    var row = new Grid { ColumnSpacing = 12, Padding = new(0, 6, 0, 6) };
                    // The fixed 150 and 84 widths keep names, bars and amounts aligned across
                    // rows.
                    row.ColumnDefinitions.Add(new() { Width = new(150) });
                    row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new() { Width = new(84) });
                    row.Children.Add(Text(process.Name, 13, 0.88));
                    var bar = new FlowProgress(Blue) { Value = (double)process.WorkingSet / topMemory, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(bar, 1);
                    row.Children.Add(bar);
                    // 无状态色的数字，靠右等宽对齐才能比大小
                    var amount = Number(ByteText.Format(process.WorkingSet), 12.5, White(0.82), FontWeights.Medium);
                    amount.HorizontalAlignment = HorizontalAlignment.Right;
                    Grid.SetColumn(amount, 2);
                    row.Children.Add(amount);
                    leaders.Children.Add(row);
                }
                body.Children.Add(GlassCard(leaders));
            }
        }

        var refresh = FlowIconButton("arrow.clockwise", Loc.L("立即刷新"));
        refresh.Click += (_, _) => Refresh();
        var page = Shell(
            PageHeader("heart.text.square", Loc.L("系统状态"), Loc.L("处理器、内存、磁盘和电池现在的情况。"), Orange, Red, null, refresh),
            new ScrollViewer
            {
                Content = body,
                Padding = new(32, 0, 32, 12),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            new Grid { Height = 12 });
        // 只在这一页显示期间刷新；离开页面即停，回到页面再开
        var timer = window.DispatcherQueue.CreateTimer();
        // Every 2.5 seconds the whole body is rebuilt through Refresh.
        timer.Interval = TimeSpan.FromSeconds(2.5);
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        page.Unloaded += (_, _) => timer.Stop();
        // Returning to the page restarts the timer and refreshes at once instead of waiting for
        // the first tick.
        page.Loaded += (_, _) => { timer.Start(); Refresh(); };
        // Fills the body before the page is first shown. The first Loaded event then reads the
        // status once more.
        Refresh();
        return page;
    }

    /// <summary>
    /// Days use the truncated TotalDays plus the within-day Hours. For 1 day 5 h 30 m this gives 1
    /// day 5 hours.
    /// </summary>
    static string Uptime(TimeSpan span)
    {
        if (span.TotalDays >= 1)
            return Loc.L("{0} 天 {1} 小时", (int)span.TotalDays, span.Hours);
        // Under a day, span.Hours equals the total hours, so the pair reads hours and minutes.
        if (span.TotalHours >= 1)
            return Loc.L("{0} 小时 {1} 分", span.Hours, span.Minutes);
        // Anything under a minute is shown as 1 minute, never 0.
        return Loc.L("{0} 分钟", Math.Max(1, span.Minutes));
    }

    static UIElement SettingsPage()
    {
        var model = AppServices.Current.Activation;
        var title = Text(Loc.L("设置"), 28, 1, FontWeights.Bold);
        title.FontFamily = Display;
        title.Margin = new(32, 56, 32, 18);

        var body = new StackPanel { Spacing = 14, Padding = new(0, 0, 0, 24) };

        // 激活
        var status = Text(Loc.L("解锁完整版本"), 12.5, 0.58, null, true);
        var remain = Text("", 12.5, 0.58, null, true);
        var action = FlowButton(Loc.L("激活"), null, FlowKind.Primary);
        action.HorizontalAlignment = HorizontalAlignment.Left;
        action.Click += (_, _) => AppServices.ShowUnlock();
        // Reads the current license and rewrites status, remaining days and button label in place,
        // without rebuilding the card.
        void RefreshState()
        {
            License? license = model.State.LicenseOrNull;
            status.Text = license == null ? Loc.L("解锁完整版本") : ActivationCopy.PlanName(license.Plan);
            // No remaining-day count exists for a missing or lifetime license. The count is taken
            // against UTC now.
            int? days = license is null || license.IsLifetime ? null : license.RemainingDays(DateTimeOffset.UtcNow);
            remain.Text = days is { } value ? Loc.L("剩余 {0} 天", value) : "";
            remain.Visibility = days is null ? Visibility.Collapsed : Visibility.Visible;
            var actionText = LicenseAction(license);
            action.Visibility = actionText == null ? Visibility.Collapsed : Visibility.Visible;
            // The button label is assumed to be the last TextBlock inside FlowButton's StackPanel
            // content. If the content is shaped differently, the label keeps its old text.
            if (actionText != null && action.Content is StackPanel content)
            {
                var label = content.Children.OfType<TextBlock>().LastOrDefault();
                if (label != null) label.Text = actionText;
            }
        }
        RefreshState();
        body.Children.Add(Card("shield.check", Green, Loc.L("激活"),
            new StackPanel { Spacing = 8, Children = { status, remain, action } }, null));

        // 界面语言——默认跟系统，原生名称选项
        var language = FlowButton(AppLanguages.NativeName(Loc.Preference), "chevron.up.chevron.down", FlowKind.Secondary);
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        foreach (var option in AppLanguages.All)
        {
            // All items share one radio group. The checked item is the preference at the time the
            // page was built, because the menu is created once.
            var item = new RadioMenuFlyoutItem { Text = AppLanguages.NativeName(option), GroupName = "language", IsChecked = option == Loc.Preference };
            item.Click += (_, _) => Loc.SetPreference(option);
            menu.Items.Add(item);
        }
        language.Flyout = menu;
        body.Children.Add(Card("globe", Blue, Loc.L("语言"), Loc.L("界面语言，默认跟随系统。"), language));

        var startup = new ToggleSwitch { IsOn = StartupRegistration.IsEnabled, OnContent = "", OffContent = "", MinWidth = 0 };
        // Each flip writes the startup registration immediately. No confirmation step is shown.
        startup.Toggled += (_, _) => StartupRegistration.SetEnabled(startup.IsOn);
        body.Children.Add(Card("power", Cyan, Loc.L("开机时启动"), Loc.L("登录 Windows 后自动在托盘运行。"), startup));

        string? version = null;
        // Reads a VERSION file next to the app. I/O and access errors leave version null, and a
        // blank file trims to empty; both fall back to the plain label. Other exceptions are not
        // caught.
        try { version = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "VERSION")).Trim(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        body.Children.Add(Card("info.circle", Blue, Loc.L("关于 RalvoLin"),
            string.IsNullOrEmpty(version) ? Loc.L("Windows 版") : Loc.L("Windows 版 · {0}", version), null));

        var page = Shell(title, Scroll(body, 760), new Grid { Height = 12 });
        // TryEnqueue puts RefreshState onto the page's dispatcher queue, whatever thread raises
        // Changed.
        void OnChanged() => page.DispatcherQueue.TryEnqueue(() => RefreshState());
        // Subscribed each time the page is shown, since Unloaded below drops the subscription.
        page.Loaded += (_, _) => { AppServices.Current.Changed += OnChanged; RefreshState(); };
        page.Unloaded += (_, _) => AppServices.Current.Changed -= OnChanged;
        return page;
    }

    /// <summary>
    /// No license offers activation. A lifetime plan returns null, which hides the button. Any
    /// other plan offers renewal.
    /// </summary>
    static string? LicenseAction(License? license) => license?.Plan switch
    {
        null => Loc.L("激活"),
        LicensePlan.Lifetime => null,
        _ => Loc.L("续期"),
    };

    /// <summary>
    /// Holds the text boxes that already have a centering pass queued, so bursts of Loaded and
    /// SizeChanged events for one box collapse into a single pass.
    /// </summary>
    static readonly HashSet<TextBox> CenterQueued = [];

    // 文字框单行常态：文字、占位都竖直居中
    internal static void Style(TextBox box)
    {
        box.Foreground = White(0.94);
        box.Background = White(0.06);
        box.BorderBrush = White(0.12);
        box.CornerRadius = new(10);
        box.Padding = new(12, 0, 12, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        // Centering depends on measured heights, so it is redone after loading and after every
        // size change.
        void Refresh(object _, object __) => QueueCenter(box);
        box.Loaded += Refresh;
        box.SizeChanged += Refresh;
        // These resource keys override the template's brushes, so pointer-over and focused states
        // keep this styling instead of the theme defaults.
        box.Resources["TextControlBackground"] = White(0.06);
        box.Resources["TextControlBackgroundPointerOver"] = White(0.09);
        box.Resources["TextControlBackgroundFocused"] = White(0.1);
        box.Resources["TextControlBorderBrush"] = White(0.12);
        box.Resources["TextControlBorderBrushPointerOver"] = White(0.22);
        box.Resources["TextControlBorderBrushFocused"] = Br(Cyan, 0.8);
        box.Resources["TextControlForeground"] = White(0.94);
        box.Resources["TextControlPlaceholderForeground"] = White(0.4);
    }

    static void QueueCenter(TextBox box)
    {
        // HashSet.Add returns false when the box is already queued, so the duplicate request is
        // dropped.
        if (!CenterQueued.Add(box)) return;
        // Low priority lets pending layout run first. The box is removed from the set before
        // centering, so later size changes can queue again.
        box.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { CenterQueued.Remove(box); CenterText(box); });
    }

    // 按实测行高把边距做成半行距：无论内部常量如何变，上下都逐像素对称
    static void CenterText(TextBox box)
    {
        // Template parts are found by name. Without the placeholder presenter, for example before
        // the template is applied, nothing changes.
        var placeholder = Find(box, "PlaceholderTextContentPresenter");
        var content = Find(box, "ContentElement");
        if (placeholder == null) return;
        // Top alignment makes the padding alone set the vertical offset that is computed below.
        placeholder.VerticalAlignment = VerticalAlignment.Top;
        if (content != null) content.VerticalAlignment = VerticalAlignment.Top;
        // Forces layout so ActualHeight reflects the new alignment before it is measured.
        box.UpdateLayout();
        // The line height is the presenter's height minus the box's current top and bottom
        // padding.
        double measuredLine = placeholder.ActualHeight - box.Padding.Top - box.Padding.Bottom;
        if (measuredLine <= 0) return;
        // Example: a box 40 tall with 1-pixel borders and a 20-pixel line gives (40 − 2 − 20) / 2
        // = 9 for top and bottom padding. Negative results clamp to 0.
        double vertical = Math.Max(0, (box.ActualHeight - box.BorderThickness.Top - box.BorderThickness.Bottom - measuredLine) / 2);
        // Padding already within half a pixel of the target is left as is, so a repeated pass
        // changes nothing.
        if (Math.Abs(box.Padding.Top - vertical) < 0.5 && Math.Abs(box.Padding.Bottom - vertical) < 0.5) return;
        // The horizontal 12 keeps the value Style sets.
        box.Padding = new(12, vertical, 12, vertical);
    }

    /// <summary>
    /// Depth-first search of the visual tree. Each child is checked before its descendants, the
    /// first FrameworkElement with the name wins, and null means no match.
    /// </summary>
    static FrameworkElement? Find(DependencyObject root, string name)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement element && element.Name == name) return element;
            var found = Find(child, name);
            if (found != null) return found;
        }
        return null;
    }

    // 设置卡片版式
    static UIElement Card(string icon, Color tint, string title, string description, UIElement? content)
        => Card(icon, tint, title, Text(description, 12.5, 0.58, null, true), content);

    // description 可以是多行文字或一块结果面板；content 是开关时放在右侧，否则作为第二行
    static UIElement Card(string icon, Color tint, string title, UIElement description, UIElement? content)
    {
        // A 34-pixel tile with a tinted rounded background and the glyph centered on top.
        var glyphTile = new Grid { Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Top };
        glyphTile.Children.Add(new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new(10), Background = Br(tint, 0.16) });
        // The power icon name is drawn with the sparkles glyph.
        var glyph = Icon(icon == "power" ? "sparkles" : icon, 16, Br(tint), 2);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyphTile.Children.Add(glyph);

        var headingText = new StackPanel { Spacing = 4 };
        headingText.Children.Add(Text(title, 14.5, 0.96, FontWeights.SemiBold));
        headingText.Children.Add(description);

        var heading = new Grid { ColumnSpacing = 14 };
        heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        heading.Children.Add(glyphTile);
        var headingPanel = new StackPanel { Spacing = 14 };
        headingPanel.Children.Add(headingText);
        Grid.SetColumn(headingPanel, 1);
        heading.Children.Add(headingPanel);
        // A toggle goes into a third auto-width column, centered on the right. Any other content
        // stacks under the description, and null adds nothing.
        if (content is ToggleSwitch toggle)
        {
            heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            toggle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(toggle, 2);
            heading.Children.Add(toggle);
        }
        else if (content != null)
        {
            headingPanel.Children.Add(content);
        }
        return GlassCard(heading);
    }
}
