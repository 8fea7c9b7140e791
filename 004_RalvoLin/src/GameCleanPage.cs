/*
 * Shows a game-cleanup page by swapping one ContentControl between an overview of two category
 * cards and a CleanFlow for the chosen category. Picking a card calls Open, which builds a
 * CleanSpec whose scan and clean delegates each create a GameCleanupEngine over the current app
 * catalog. The back action returns to ShowOverview. The active flow is kept in _flow so it can be
 * told to release idle state, both through PageMemory and whenever the page switches away from it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalvoLin.Engine;

namespace RalvoLin;

/// <summary>游戏清理：查看已安装游戏的大小，清理游戏缓存。</summary>
sealed class GameCleanPage
{
    readonly ContentControl _host = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    /// <summary>
    /// Null while the overview is shown, and the active flow otherwise.
    /// </summary>
    CleanFlow? _flow;

    public GameCleanPage()
    {
        // ReleaseIdle only touches _flow, so it does nothing while the overview is showing.
        PageMemory.Bind(_host, ReleaseIdle);
        ShowOverview();
    }

    public UIElement Root => _host;

    void ReleaseIdle() => _flow?.ReleaseIdle();

    /// <summary>
    /// Any category other than InstalledGames falls through to the cache entry, so a new GameCategory
    /// value would silently show cache text.
    /// </summary>
    static CategoryInfo Info(GameCategory category) => category switch
    {
        // 列出游戏只读取大小，没有可清理的东西。
        GameCategory.InstalledGames => new CategoryInfo(Loc.L("查看游戏大小"), Loc.L("按大小查看已安装的游戏"), "gamecontroller", Ui.Teal,
            Ui.Rgb(46, 120, 122, 255), new[] { "flag", "trophy" },
            Loc.L("只查看游戏占用的空间，不会删除任何文件。勾选游戏可以合计它们的容量。"),
            Loc.L("正在扫描已安装游戏…"),
            Loc.L("没有找到已安装的游戏。"),
            _ => ""),
        _ => new CategoryInfo(Loc.L("游戏缓存"), Loc.L("清理启动器缓存与显卡着色器缓存"), "sparkles", Ui.Purple,
            Ui.Rgb(107, 84, 184, 255), new[] { "database", "doc.text" },
            Loc.L("只清理缓存与日志，不会删除游戏。着色器缓存清理后会在下次启动游戏时重新生成，首次可能略有卡顿。"),
            Loc.L("正在扫描游戏缓存…"),
            Loc.L("没有发现可清理的游戏缓存。"),
            _ => Loc.L("将永久删除选中的缓存内容，无法恢复。"))
    };

    void ShowOverview()
    {
        // The outgoing flow releases its idle state before the reference is dropped, because
        // ReleaseIdle can only reach it through _flow.
        _flow?.ReleaseIdle();
        _flow = null;
        var page = Overview();
        _host.Content = page;
        Ui.FadeIn(page);
    }

    void Open(GameCategory category)
    {
        var info = Info(category);
        // Scan and Clean each build a new engine and a new ScanContext per call, so only the
        // report links the two steps. ViewOnlyTitle is set only for InstalledGames and is null for
        // caches.
        var spec = new CleanSpec(
            Id: "game",
            Title: info.Title,
            Subtitle: info.Subtitle,
            Icon: info.Icon,
            From: info.From,
            To: info.To,
            Scan: (progress, token) =>
                new GameCleanupEngine(AppServices.Current.Catalog).PreviewAsync(category, new ScanContext(), progress, token),
            Clean: (report, progress, token) =>
                new GameCleanupEngine(AppServices.Current.Catalog).CleanAsync(report, new ScanContext(), progress, token),
            Category: new CategoryOptions(
                BackTitle: Loc.L("游戏清理"),
                OnBack: ShowOverview,
                Note: info.Note,
                ScanningTitle: info.Scanning,
                EmptyHint: info.EmptyHint,
                ConfirmText: info.Confirm,
                ViewOnlyTitle: category == GameCategory.InstalledGames ? Loc.L("扫描完成，已显示您电脑上的所有已安装游戏") : null));

        // This covers Open running while another flow is still active, not only a switch from the
        // overview.
        _flow?.ReleaseIdle();
        var flow = new CleanFlow(spec);
        _flow = flow;
        _host.Content = flow.Root;
        Ui.FadeIn(flow.Root);
    }

    UIElement Overview()
    {
        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(Ui.PageHeader("gamecontroller", Loc.L("游戏清理"), Loc.L("查看游戏占用，清理游戏缓存"), Ui.Teal, Ui.Rgb(46, 120, 122, 255), "gameClean"));

        Grid picker = new()
        {
            Height = 300,
            ColumnSpacing = 14,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // Stars split the width left after the 14px spacing 3:2. At 514px, 500px remain, giving
        // the installed-games card 300px and the cache card 200px.
        picker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        picker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        // Each tuple pairs a category with its grid column.
        foreach ((GameCategory category, int column) in new[] { (GameCategory.InstalledGames, 0), (GameCategory.PlatformCaches, 1) })
        {
            var meta = Info(category);
            var card = CategoryCards.Create(meta.Icon, meta.Title, meta.Subtitle, meta.From, meta.To,
                CardStyle.Hero, meta.Accents, () => Open(category));
            Grid.SetColumn(card, column);
            picker.Children.Add(card);
        }

        StackPanel body = new() { Padding = new Thickness(0, 4, 0, 0) };
        body.Children.Add(CategoryCards.SectionTitle(Loc.L("游戏"), Loc.L("查看已安装游戏的大小，清理启动器与着色器缓存")));
        body.Children.Add(picker);
        // Horizontal scrolling is disabled so the body takes the page width and the star columns
        // can divide it.
        ScrollViewer scroll = new()
        {
            Content = body,
            Padding = new Thickness(32, 0, 32, 32),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Row 0 auto-sizes to the header and row 1 takes the remaining height for the scroller.
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        return root;
    }

    /// <summary>
    /// Both Confirm functions in Info ignore their int argument; InstalledGames returns an empty
    /// string.
    /// </summary>
    sealed record CategoryInfo(string Title, string Subtitle, string Icon, Windows.UI.Color From, Windows.UI.Color To,
        string[] Accents, string Note, string Scanning, string EmptyHint, System.Func<int, string> Confirm);
}
