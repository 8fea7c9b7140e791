/*
 * Lets the user choose what to scan (a fixed drive, the home folder, or a folder picked through
 * the system dialog) and builds the WinUI selector button that shows this choice. Refresh lists
 * the ready fixed drives and keeps the current drive selected when it is still present. Root turns
 * Scope, Volume and Folder into one path, and CanStart checks that path. Build draws the button
 * from the current state, and each menu row sets that state, hides the menu and then calls the
 * caller's changed callback.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

using System.IO;
using RalvoLin.Engine;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;

namespace RalvoLin;

/// <summary>What a scan covers: a whole drive, the user's home folder, or a picked folder.</summary>
internal enum ScopeKind { Volume, Home, Folder }

/// <summary>选择扫描位置：磁盘 · 用户主文件夹 · 文件夹。</summary>
internal sealed class ScopePicker
{
    /// <summary>
    /// Volume and Folder are kept separately from Scope, so going back to the Volume scope brings
    /// back the drive chosen before.
    /// </summary>
    public ScopeKind Scope { get; private set; } = ScopeKind.Volume;
    public DiskVolume? Volume { get; private set; }
    public string? Folder { get; private set; }
    public IReadOnlyList<DiskVolume> Volumes { get; private set; } = Array.Empty<DiskVolume>();

    /// <summary>
    /// Fills Volumes and picks a default drive at once, so Root is a drive path as soon as any
    /// fixed drive is ready.
    /// </summary>
    public ScopePicker() => Refresh();

    /// <summary>当前选择对应的扫描路径；<c>null</c> 表示尚未就绪。</summary>
    public string? Root => Scope switch
    {
        ScopeKind.Volume => Volume?.Path,
        ScopeKind.Home => Home,
        _ => Folder,
    };

    /// <summary>
    /// False when Root is null or empty, for example in Volume scope with no ready fixed drive, or
    /// in Folder scope after ForgetMissingFolder cleared the folder.
    /// </summary>
    public bool CanStart => !string.IsNullOrEmpty(Root);

    /// <summary>
    /// Drives show their label. Other roots show their last path segment, but a drive root such as
    /// "E:\" trims to "E:", which has no file name, so the full Root is shown instead.
    /// </summary>
    public string RootName => Scope == ScopeKind.Volume && Volume is not null
        ? Volume.Name
        : Path.GetFileName((Root ?? "").TrimEnd('\\')) is { Length: > 0 } name ? name : Root ?? "";

    public void Refresh()
    {
        var list = new List<DiskVolume>();
        // Only fixed drives are listed; removable, network and optical drives are skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(item => item.DriveType == DriveType.Fixed))
        {
            // Reading readiness, label or sizes can throw for a drive that vanishes or denies
            // access; such a drive is skipped and the rest are still listed.
            try
            {
                if (!drive.IsReady) continue;
                var label = drive.VolumeLabel;
                // A blank label falls back to the localized default, so "C:\" with no label
                // becomes that default name followed by " (C:)".
                var name = (string.IsNullOrWhiteSpace(label) ? Loc.L("本地磁盘") : label) + " (" + drive.Name.TrimEnd('\\') + ")";
                // Used is the total size minus the space available to the current user, which also
                // counts space held back by quotas.
                list.Add(new DiskVolume(drive.Name, name, drive.TotalSize, drive.TotalSize - drive.AvailableFreeSpace));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The system drive root comes from the system directory, for example "C:\Windows\system32"
        // gives "C:\".
        var system = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        // The system drive sorts first and the rest sort by path, so with C: as the system drive,
        // D:, C:, E: are listed as C:, D:, E:.
        Volumes = [.. list.OrderBy(item => item.Path.Equals(system, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(item => item.Path)];
        // The earlier drive stays selected if its path is still listed; otherwise the first drive
        // is chosen, or null when no drive is listed.
        Volume = Volume is null ? Volumes.FirstOrDefault() : Volumes.FirstOrDefault(item => item.Path == Volume.Path) ?? Volumes.FirstOrDefault();
    }

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>选中的文件夹已不存在时清空它，避免扫描一个不存在的目录。</summary>
    public bool ForgetMissingFolder()
    {
        // Because && binds tighter than ||, this returns false outside Folder scope or when the
        // folder still exists. In Folder scope it returns true when the folder is null or missing.
        if (Scope != ScopeKind.Folder || Folder is not null && Directory.Exists(Folder)) return false;
        Folder = null;
        return true;
    }

    static async Task<string?> PickFolder(Window window)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
        // A desktop WinUI app has to tie the picker to the owning window handle before the picker
        // can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        // A cancelled dialog gives a null folder, which becomes a null path.
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    /// <summary>扫描位置选择器，菜单锚定在选框下方。</summary>
    public Button Build(Window window, Action changed)
    {
        var content = new Grid { ColumnSpacing = 14, MinHeight = 49 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The summary is built once from the state at the time Build runs, so a later selection
        // does not change this button's content.
        content.Children.Add(Summary(Scope, Volume, Folder));
        var chevron = Ui.Icon("chevron.up.chevron.down", 12, Ui.White(0.7), 2.4);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 1);
        content.Children.Add(chevron);

        // Hover colours are swapped by hand: 0.07 when resting and 0.11 while the pointer is over
        // the button.
        var button = Ui.PlainButton(content, new CornerRadius(12), Ui.White(0.07), Ui.White(0.16), new Thickness(16, 12, 16, 12));
        button.Width = 320;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.PointerEntered += (_, _) => button.Background = Ui.White(0.11);
        button.PointerExited += (_, _) => button.Background = Ui.White(0.07);

        var flyout = MenuFlyout(FlyoutPlacementMode.Bottom);
        var panel = new StackPanel { Spacing = 4, Width = 320 };
        foreach (var volume in Volumes)
        {
            var captured = volume;
            // The checkmark appears only in Volume scope on the row whose drive path matches the
            // selected drive.
            panel.Children.Add(OptionRow(Summary(ScopeKind.Volume, volume), Scope == ScopeKind.Volume && Volume?.Path == volume.Path, () =>
            {
                Scope = ScopeKind.Volume; Volume = captured; flyout.Hide(); changed();
            }));
        }
        panel.Children.Add(OptionRow(Summary(ScopeKind.Home, null, Home), Scope == ScopeKind.Home, () =>
        {
            Scope = ScopeKind.Home; flyout.Hide(); changed();
        }));
        // A picked folder gets its own row only while it is the active scope. Clicking that row
        // only closes the menu, because the folder is already selected.
        if (Scope == ScopeKind.Folder && Folder is not null)
            panel.Children.Add(OptionRow(Summary(ScopeKind.Folder, null, Folder), true, flyout.Hide));

        panel.Children.Add(new Border { Height = 1, Background = Ui.White(0.1), Margin = new Thickness(0, 4, 0, 4) });
        // 选择文件夹：点一下直接弹系统选择器。
        var browseContent = new Grid { ColumnSpacing = 12 };
        browseContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        browseContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Ui.Icon("folder.badge.plus", 20, Ui.White(0.88), 1.6);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        browseContent.Children.Add(icon);
        var browseText = Ui.Text(Loc.L("选择文件夹…"), 13.5, 1, FontWeights.Medium);
        browseText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(browseText, 1);
        browseContent.Children.Add(browseText);
        // The menu closes before the dialog opens. Cancelling the dialog leaves Scope and Folder
        // unchanged and does not call changed.
        panel.Children.Add(OptionRow(browseContent, false, async () =>
        {
            flyout.Hide();
            var path = await PickFolder(window);
            if (path is null) return;
            Scope = ScopeKind.Folder;
            Folder = path;
            changed();
        }));
        flyout.Content = panel;
        button.Flyout = flyout;
        return button;
    }

    /// <summary>统一样式的菜单浮层。</summary>
    public static Flyout MenuFlyout(FlyoutPlacementMode placement)
    {
        // The presenter style gives the menu 8-pixel padding, a dark background, a faint border
        // and rounded corners.
        var flyout = new Flyout { Placement = placement };
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Ui.Br(Ui.Rgb(40, 42, 51))));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Ui.White(0.14)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(12)));
        flyout.FlyoutPresenterStyle = style;
        return flyout;
    }

    /// <summary>
    /// The row content fills the star column, and when the row is selected a checkmark sits in the
    /// auto column at the right.
    /// </summary>
    public static Button OptionRow(UIElement content, bool selected, Action action)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(content);
        if (selected)
        {
            var check = Ui.Icon("checkmark", 13, Ui.White(0.9), 2.6);
            check.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }
        // This fully transparent brush is the resting background, and PointerExited puts it back
        // after the hover colour.
        var rest = Ui.Br(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        var row = Ui.PlainButton(grid, new CornerRadius(8), rest, null, new Thickness(10));
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.PointerEntered += (_, _) => row.Background = Ui.White(0.07);
        row.PointerExited += (_, _) => row.Background = rest;
        row.Click += (_, _) => action();
        return row;
    }

    /// <summary>
    /// A Volume scope with no drive, or a Folder scope with no path, falls through to the default
    /// case, which shows an empty icon area and a prompt to choose a location.
    /// </summary>
    static UIElement Summary(ScopeKind scope, DiskVolume? volume, string? folder = null)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var text = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement icon;
        switch (scope)
        {
            case ScopeKind.Volume when volume is not null:
                icon = ShellIcon.View(volume.Path, volume.Name, 34, "desktopcomputer");
                text.Children.Add(Ui.Text(Loc.L("{0}：{1}", volume.Name, ByteText.Format(volume.Capacity)), 13.5, 1, FontWeights.Medium));
                // The fill fraction is Used divided by Capacity, with zero capacity treated as an
                // empty bar so the division never happens.
                text.Children.Add(UsageBar(volume.Capacity > 0 ? (double)volume.Used / volume.Capacity : 0, 190));
                text.Children.Add(Ui.Text(Loc.L("已使用 {0}", ByteText.Format(volume.Used)), 11.5, 0.6));
                break;
            case ScopeKind.Home:
                icon = HouseGlyph();
                text.Spacing = 4;
                text.Children.Add(Ui.Text(Path.GetFileName(Home), 13.5, 1, FontWeights.Medium));
                text.Children.Add(Ui.Text(Loc.L("用户主文件夹"), 11.5, 0.6));
                break;
            case ScopeKind.Folder when folder is not null:
                icon = ShellIcon.View(folder, Path.GetFileName(folder.TrimEnd('\\')), 34, "folder");
                text.Spacing = 4;
                // A root such as "E:\" has no file name, so the whole path is shown as the title.
                text.Children.Add(Ui.Text(Path.GetFileName(folder.TrimEnd('\\')) is { Length: > 0 } name ? name : folder, 13.5, 1, FontWeights.Medium));
                text.Children.Add(Ui.Text(Ui.ShortPath(folder), 11.5, 0.6));
                break;
            default:
                icon = new Grid { Width = 34, Height = 34 };
                text.Children.Add(Ui.Text(Loc.L("选择扫描位置"), 13.5, 0.7));
                break;
        }
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    static FrameworkElement HouseGlyph()
    {
        var grid = new Grid { Width = 34, Height = 34 };
        var house = Ui.Icon("house", 24, Ui.White(0.85), 1.6);
        house.HorizontalAlignment = HorizontalAlignment.Center;
        house.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(house);
        return grid;
    }

    /// <summary>胶囊形占用进度条。</summary>
    public static FrameworkElement UsageBar(double fraction, double width)
    {
        // Track and fill share one grid cell, and both are left-aligned so the fill draws over the
        // track from its left edge.
        var track = new Border { Width = width, Height = 5, CornerRadius = new CornerRadius(2.5), Background = Ui.White(0.16), HorizontalAlignment = HorizontalAlignment.Left };
        var fill = new Border
        {
            Width = Math.Max(4, width * Math.Clamp(fraction, 0, 1)),
            Height = 5,
            CornerRadius = new CornerRadius(2.5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Ui.Gradient(Ui.Rgb(255, 214, 77), Ui.Rgb(250, 179, 51), 0, 0, 1, 0),
        };
        var bar = new Grid { Width = width, Height = 5, HorizontalAlignment = HorizontalAlignment.Left };
        bar.Children.Add(track);
        bar.Children.Add(fill);
        return bar;
    }
}
