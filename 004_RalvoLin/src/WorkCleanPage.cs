/*
 * Builds a WinUI page that first shows five work-cleanup category cards, then swaps the host's
 * content to a CleanFlow when a card is clicked. Info maps each category to its localized text,
 * icon, colors, note and optional warning. Both the cards and the flow spec read from Info. At
 * most one CleanFlow is referenced at a time through _flow. Opening a category or going back calls
 * ReleaseIdle on the previous flow before replacing it. The overview's card heights are recomputed
 * from the scroll viewer's height whenever it resizes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using RalvoLin.Engine;

namespace RalvoLin;

/// <summary>工作清理：开发缓存、依赖库、Docker、模拟器、日志与音视频集中维护。</summary>
internal sealed class WorkCleanPage
{
    /// <summary>
    /// Spacing shared by the grid columns and rows, the margin above the card grid and the margin
    /// above the media card.
    /// </summary>
    private const double Gap = 14;
    /// <summary>
    /// The page's single root; its Content is replaced wholesale by ShowOverview and Open.
    /// </summary>
    private readonly ContentControl _host = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// Null while the overview is showing; set only by Open.
    /// </summary>
    private CleanFlow? _flow;

    public WorkCleanPage()
    {
        // Hands PageMemory the host together with ReleaseIdle, which does nothing while no flow is
        // open.
        PageMemory.Bind(_host, ReleaseIdle);
        ShowOverview();
    }

    public UIElement Root => _host;

    private void ReleaseIdle() => _flow?.ReleaseIdle();

    /// <summary>
    /// Any category without its own case, including Media, falls through to the audio and
    /// video entry. A new enum value would silently show as media.
    /// </summary>
    private static CategoryInfo Info(WorkCategory category) => category switch
    {
        WorkCategory.DevCaches => new(Loc.L("开发缓存"), Loc.L("NuGet、npm、Cargo、Gradle 等工具的缓存"),
            "hammer", Ui.Blue, Ui.Rgb(51, 107, 199),
            Loc.L("只清理你勾选的项目，删除后下次构建时会自动重新下载。请先退出正在使用这些缓存的开发工具。"), null),
        WorkCategory.DevDependencies => new(Loc.L("开发依赖库"), Loc.L("所有磁盘上项目的 node_modules 等产物与构建目录"),
            "shippingbox", Ui.Purple, Ui.Rgb(107, 84, 184),
            Loc.L("会搜索用户文件夹和其他本地磁盘。只清理你勾选的项目。node_modules、.venv、target 等项目产物删除后，需要重新安装依赖或重新构建才能运行；Docker 构建缓存也会列在这里，由 Docker 自带命令清理。"),
            Loc.L("标有「需重装」或「有风险」的项目删除后无法撤销，排在列表下方；把鼠标移到标记上可查看删除后的影响。")),
        WorkCategory.Simulators => new(Loc.L("模拟器"), Loc.L("Android 模拟器与系统镜像"),
            "iphone", Ui.Teal, Ui.Rgb(46, 120, 122),
            Loc.L("列出 Android 模拟器和系统镜像的占用。只清理你勾选的项目，删除后需要在 Android Studio 中重新创建或下载。"),
            Loc.L("Android 虚拟设备和系统镜像标有「有风险」，删除后无法恢复或需要重新下载。")),
        WorkCategory.Logs => new(Loc.L("日志"), Loc.L("所有磁盘上的项目日志"),
            "doc.text", Ui.Orange, Ui.Rgb(184, 92, 51),
            Loc.L("在用户文件夹和其他本地磁盘的项目目录中查找项目日志（*.log）；刚刚还在写入的日志会自动保留，不能勾选。"),
            Loc.L("项目日志标有「有风险」，删除后无法找回，请按需勾选。")),
        _ => new(Loc.L("音视频清理"), Loc.L("扫描个人文件夹和其他磁盘中的大型音频与视频文件"),
            "film", Ui.Rgb(122, 135, 235), Ui.Rgb(71, 82, 168),
            Loc.L("扫描音乐、视频、文档、桌面和下载文件夹，以及其他本地磁盘（跳过系统与游戏库目录）中的大型音视频文件；选中的文件移到回收站。"), null),
    };

    private void ShowOverview()
    {
        // Releases the outgoing flow's idle resources, then drops it so later ReleaseIdle calls no
        // longer reach it.
        _flow?.ReleaseIdle();
        _flow = null;
        var view = Overview();
        _host.Content = view;
        Ui.FadeIn(view);
    }

    private void Open(WorkCategory category)
    {
        var info = Info(category);
        // Media is the only category that moves files to the recycle bin and uses the fixed media
        // scanning title; every other category formats its own title into the scanning text.
        var isMedia = category == WorkCategory.Media;
        // Each delegate builds a new WorkCleanupEngine with a fresh ScanContext on every call, so
        // preview and clean share no engine state, and AppServices.Current is read when the
        // delegate runs rather than when Open runs.
        var spec = new CleanSpec(
            "work", info.Title, info.Subtitle, info.Icon, info.From, info.To,
            (progress, token) => new WorkCleanupEngine(AppServices.Current.Catalog, null)
                .PreviewAsync(category, new ScanContext(), progress, token),
            (report, progress, token) => new WorkCleanupEngine(AppServices.Current.Catalog, null)
                .CleanAsync(report, new ScanContext(), progress, token),
            Category: new CategoryOptions(
                BackTitle: Loc.L("工作清理"),
                OnBack: ShowOverview,
                Note: info.Note,
                ScanningTitle: isMedia ? Loc.L("正在扫描媒体文件…") : Loc.L("正在扫描{0}…", info.Title),
                EmptyHint: Loc.L("可以返回工作清理选择其他卡片。"),
                ResultsWarning: info.Warning,
                MovesToRecycleBin: isMedia));
        // The previous flow is released before the new one replaces it in _flow and in the host.
        _flow?.ReleaseIdle();
        var flow = new CleanFlow(spec);
        _flow = flow;
        _host.Content = flow.Root;
        Ui.FadeIn(flow.Root);
    }

    private UIElement Overview()
    {
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        page.Children.Add(Ui.PageHeader("hammer", Loc.L("工作清理"), Loc.L("开发缓存、依赖库、模拟器、日志与音视频"), Ui.Blue, Ui.Rgb(51, 107, 199), "workClean"));

        // Only the hero card gets accent icons; the other cards pass null, which Card turns into
        // an empty array.
        var cache = Card(WorkCategory.DevCaches, CardStyle.Hero, ["code", "database"]);
        var modules = Card(WorkCategory.DevDependencies, CardStyle.Wide);
        var emulator = Card(WorkCategory.Simulators, CardStyle.Tile);
        var logs = Card(WorkCategory.Logs, CardStyle.Tile);
        var media = Card(WorkCategory.Media, CardStyle.Wide);

        var cleanupGrid = new Grid
        {
            Margin = new Thickness(0, Gap, 0, 0),
            ColumnSpacing = Gap,
            RowSpacing = Gap,
        };
        // Uses a 2:3 column split: the hero cache card spans both rows on the left, dependencies
        // fill the top right, and the emulator and log tiles share the bottom right.
        cleanupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        cleanupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        var cleanupTop = new RowDefinition();
        var cleanupBottom = new RowDefinition();
        cleanupGrid.RowDefinitions.Add(cleanupTop);
        cleanupGrid.RowDefinitions.Add(cleanupBottom);
        Grid.SetRowSpan(cache, 2);
        cleanupGrid.Children.Add(cache);

        Grid.SetColumn(modules, 1);
        cleanupGrid.Children.Add(modules);
        var tools = new Grid { ColumnSpacing = Gap };
        tools.ColumnDefinitions.Add(new ColumnDefinition());
        tools.ColumnDefinitions.Add(new ColumnDefinition());
        tools.Children.Add(emulator);
        Grid.SetColumn(logs, 1);
        tools.Children.Add(logs);
        Grid.SetColumn(tools, 1);
        Grid.SetRow(tools, 1);
        cleanupGrid.Children.Add(tools);

        // The media card sits alone below its section title, spaced like the grid.
        media.Margin = new Thickness(0, Gap, 0, 0);

        var stack = new StackPanel { Padding = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(CategoryCards.SectionTitle(Loc.L("开发清理"), Loc.L("只处理开发工具产生的缓存、依赖库与日志")));
        stack.Children.Add(cleanupGrid);
        var mediaTitle = CategoryCards.SectionTitle(Loc.L("音视频"), Loc.L("扫描个人文件夹和其他磁盘中的大型媒体文件，移到回收站"));
        mediaTitle.Margin = new Thickness(0, 24, 0, 0);
        stack.Children.Add(mediaTitle);
        stack.Children.Add(media);

        var scroll = new ScrollViewer
        {
            Content = stack,
            Padding = new Thickness(32, 0, 32, 24),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        scroll.SizeChanged += (_, args) =>
        {
            // The height is the viewport minus 166, split into three and clamped to 136–150. For
            // example, 600 gives (600−166)/3 ≈ 144.7, kept as is; 500 gives about 111.3, raised to
            // 136; 800 gives about 211.3, lowered to 150.
            var height = Math.Clamp((args.NewSize.Height - 166d) / 3d, 136d, 150d);
            // Skips changes under half a pixel so repeated size events don't reassign the same
            // heights. The first event always applies, because the rows start as 1-star with Value
            // 1.
            if (Math.Abs(cleanupTop.Height.Value - height) >= 0.5 || Math.Abs(media.Height - height) >= 0.5)
            {
                // Both rows get the same fixed height, so the two-row hero card is twice that
                // height plus Gap.
                cleanupTop.Height = cleanupBottom.Height = new GridLength(height);
                media.Height = height;
            }
        };
        // The scroller fills the star row under the auto-height header.
        Grid.SetRow(scroll, 1);
        page.Children.Add(scroll);
        return page;
    }

    private FrameworkElement Card(WorkCategory category, CardStyle style, string[]? accents = null)
    {
        // The click callback captures category, so each card opens its own flow through Open.
        var info = Info(category);
        return CategoryCards.Create(info.Icon, info.Title, info.Subtitle,
            info.From, info.To, style, accents ?? [], () => Open(category));
    }

    /// <summary>
    /// Warning is null for DevCaches and for the fallback media entry; the other categories supply
    /// one.
    /// </summary>
    private sealed record CategoryInfo(
        string Title,
        string Subtitle,
        string Icon,
        Color From,
        Color To,
        string Note,
        string? Warning);
}
