/*
 * Factory helpers for the cleanup list's row pieces. A RowShell splits a row into a star column
 * and a fixed RevealWidth column. Its left part holds a Columns grid that Put fills. Surface and
 * Band frame the list, and CreateList returns the bare ListView that holds the rows. Reveal opens
 * a path in File Explorer, and Runs splits a translated sentence into styled text pieces.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System.ComponentModel;
using System.Diagnostics;
using Windows.UI;

namespace RalvoLin;

// =============================================================================
//  清理列表的行部件：列网格、表面、表头/总数条、分隔线、打开所在位置按钮、
//  文字段徽章、列表容器与完成/待处理标记。只含界面布局。
// =============================================================================
internal static class TableParts
{
    /// <summary>
    /// Shared sizes keep headers and body rows aligned. Band's radius of 13 is Corner less the
    /// surface's 1-pixel border, so a band sits flush inside a Surface.
    /// </summary>
    public const double Inset = 16, Gap = 12, TypeWidth = 104, SizeWidth = 84, Control = 22,
        StatusWidth = 62, RevealWidth = 54, Corner = 14;

    /// <summary>
    /// Fully transparent colour. Transparent() builds a new brush from it on each call.
    /// </summary>
    private static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);

    /// 透明背景但参与命中测试的刷子（整行可悬浮/可点击）。
    public static Microsoft.UI.Xaml.Media.SolidColorBrush Transparent() => new(Clear);

    /// 极淡的统一分隔线。
    public static Border Divider(double left = 0) => new()
    {
        Height = 1,
        Background = Ui.White(0.07),
        Margin = new Thickness(left, 0, 0, 0)
    };

    /// <summary>表面：微透的深底加淡白描边。</summary>
    public static Border Surface(UIElement child) => new()
    {
        Background = Ui.Black(0.16),
        BorderBrush = Ui.White(0.12),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(Corner),
        Child = child
    };

    /// 表头/总数条：略浅的表面，上下圆角随位置。
    public static Border Band(UIElement child, double height, bool top) => new()
    {
        Height = height,
        Background = top ? Ui.White(0.05) : Ui.White(0.025),
        CornerRadius = top
            ? new CornerRadius(13, 13, 0, 0)
            : new CornerRadius(0, 0, 13, 13),
        Child = child
    };

    public static TextBlock HeaderLabel(string text) =>
        Ui.Text(text, 10.5, 0.42, FontWeights.SemiBold, false);

    /// <summary>
    /// The second column is exactly RevealWidth; a reveal button's 12 left margin plus 26 width
    /// uses 38 of its 54.
    /// </summary>
    public static Grid RowShell()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RevealWidth) });
        return grid;
    }

    /// <summary>
    /// Positive widths are fixed pixels, and zero or negative ones become star columns. For
    /// example, Columns(0, TypeWidth, SizeWidth) gives a star column, then 104, then 84. Only the
    /// left edge gets the Inset padding.
    /// </summary>
    public static Grid Columns(params double[] widths)
    {
        var grid = new Grid { Padding = new Thickness(Inset, 0, 0, 0), ColumnSpacing = Gap };
        foreach (var w in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star)
            });
        return grid;
    }

    /// <summary>
    /// Vertical centring is always applied; horizontal alignment only changes when one is passed.
    /// </summary>
    public static void Put(Grid grid, FrameworkElement element, int column,
        HorizontalAlignment? horizontal = null)
    {
        Grid.SetColumn(element, column);
        element.VerticalAlignment = VerticalAlignment.Center;
        if (horizontal is { } a) element.HorizontalAlignment = a;
        grid.Children.Add(element);
    }

    /// <summary>末尾 54pt 列的"在资源管理器中打开"纯图标按钮。</summary>
    public static Button RevealButton(string path)
    {
        var button = Ui.PlainButton(Ui.Icon("folder", 14, Ui.White(0.55), 1.9),
            new CornerRadius(7), Transparent());
        button.Width = 26;
        button.Height = 26;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Margin = new Thickness(Gap, 0, 0, 0);
        button.PointerEntered += (_, _) => button.Background = Ui.White(0.12);
        // A new transparent brush replaces the hover brush when the pointer leaves.
        button.PointerExited += (_, _) => button.Background = Transparent();
        button.Click += (_, _) => Reveal(path);
        ToolTipService.SetToolTip(button, Loc.L("在文件资源管理器中打开"));
        return button;
    }

    public static void Reveal(string path)
    {
        // Cases are checked in order: the localized recycle bin name, an existing folder, an
        // existing file, then an existing parent folder. If none matches, nothing opens. Failures
        // to start explorer.exe of the two caught types are ignored; other exceptions propagate.
        try
        {
            if (path == Loc.L("回收站"))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder")
                    { UseShellExecute = false });
            }
            else if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"")
                    { UseShellExecute = false });
            }
            else if (File.Exists(path))
            {
                // For a file, /select opens its folder with the file selected.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                    { UseShellExecute = false });
            }
            else if (System.IO.Path.GetDirectoryName(path) is { Length: > 0 } parent &&
                     Directory.Exists(parent))
            {
                // The pattern match rejects both a null and an empty parent, as happens for a
                // drive root.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{parent}\"")
                    { UseShellExecute = false });
            }
        }
        catch (Exception ex) when (ex is Win32Exception or
                                        InvalidOperationException) { }
    }

    /// 徽章中的文字段：主文本白亮、修饰词淡白，适配深色表面。
    public static TextBlock Run(string text, double alpha, bool strong = false)
    {
        // Font size 11.5 and no wrapping are shared by every text piece in a badge.
        var block = Ui.Text(text, 11.5, alpha,
            strong ? FontWeights.SemiBold : FontWeights.Normal, false);
        block.VerticalAlignment = VerticalAlignment.Center;
        return block;
    }

    public static void Runs(StackPanel panel, string source, params (string Text, bool Strong)[] values)
    {
        // 先整体翻译，再切分占位段；否则同一个翻译键被不同参数切开会读不到译文。
        var tokens = values.Select((_, index) => (object)("\u0001" + index + "\u0002")).ToArray();
        // The capture group keeps each placeholder as its own split piece. The pattern matches one
        // digit, so only indices 0 through 9 are recognized. For example, a translation "Freed
        // [placeholder 0] in total" splits into "Freed ", the placeholder, and " in total".
        foreach (var part in System.Text.RegularExpressions.Regex
                     .Split(Loc.L(source, tokens), @"(\u0001\d\u0002)"))
        {
            if (part.Length == 0)
            {
                continue;
            }

            // The piece is only treated as a value if it starts with the marker, parses as a
            // number and indexes an existing value. Strong values get alpha 0.82 and semibold;
            // others get 0.46.
            if (part[0] == '\u0001' && int.TryParse(part.AsSpan(1, part.Length - 2), out var index) &&
                index < values.Length)
            {
                panel.Children.Add(Run(values[index].Text, values[index].Strong ? 0.82 : 0.46,
                    values[index].Strong));
            }
            else if (part.Trim().Length > 0)
            {
                // Literal text is trimmed, and whitespace-only pieces between two values are
                // dropped.
                panel.Children.Add(Run(part.Trim(), 0.46));
            }
        }
    }

    /// <summary>无选择、无容器装饰的列表：用于表头/表体列表、结果列表。</summary>
    public static ListView CreateList()
    {
        // The template and style are parsed once, on the first call, and then shared by every
        // list.
        _template ??= (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Grid/></DataTemplate>");
        // The style zeroes padding and minimum sizes, stretches content, and swaps in a bare
        // ContentPresenter template, so items show no selection or hover visuals.
        _style ??= (Style)XamlReader.Load(
            "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "TargetType=\"ListViewItem\"><Setter Property=\"Padding\" Value=\"0\"/>" +
            "<Setter Property=\"MinHeight\" Value=\"0\"/><Setter Property=\"MinWidth\" Value=\"0\"/>" +
            "<Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/>" +
            "<Setter Property=\"VerticalContentAlignment\" Value=\"Stretch\"/>" +
            "<Setter Property=\"IsTabStop\" Value=\"False\"/><Setter Property=\"Template\">" +
            "<Setter.Value><ControlTemplate TargetType=\"ListViewItem\">" +
            "<ContentPresenter HorizontalContentAlignment=\"{TemplateBinding HorizontalContentAlignment}\"" +
            " VerticalContentAlignment=\"{TemplateBinding VerticalContentAlignment}\"/>" +
            "</ControlTemplate></Setter.Value></Setter></Style>");
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = false,
            ItemTemplate = _template,
            ItemContainerStyle = _style,
            Padding = new Thickness(0),
            Background = Transparent(),
            BorderThickness = new Thickness(0),
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            // 不用容器过渡动画，入场/移除动画由行自身负责。
            ItemContainerTransitions = new TransitionCollection(),
        };
        // With horizontal scrolling off, rows are sized to the list's width instead of growing
        // past it.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        return list;
    }

    /// <summary>
    /// Both stay null until the first CreateList call fills them.
    /// </summary>
    private static DataTemplate? _template;
    private static Style? _style;

    /// <summary>完成徽章：绿色圆底 + 勾选标记，每次载入时弹性放大一次。</summary>
    public static FrameworkElement CheckBadge()
    {
        var grid = new Grid { Width = 15, Height = 15 };
        grid.Children.Add(new Ellipse
        {
            Fill = Ui.Br(Ui.Green, 0.2),
            Stroke = Ui.Br(Ui.Green, 0.8),
            StrokeThickness = 1.2
        });
        var mark = Ui.Icon("checkmark", 9, Ui.Br(Ui.Green), 3.2);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(mark);
        var transform = Ui.Transform(grid, 0.5, 0.5);
        // The scale is set before loading, so the badge first appears at 0.55.
        transform.ScaleX = transform.ScaleY = 0.55;
        // Runs on every Loaded, so re-adding the badge replays the pop from 0.55 to 1. The
        // BackEase overshoots past full size, then settles back.
        grid.Loaded += (_, _) =>
        {
            Ui.Animate(transform, "ScaleX", 0.55, 1, 340,
                new BackEase { Amplitude = 0.8, EasingMode = EasingMode.EaseOut }, false);
            Ui.Animate(transform, "ScaleY", 0.55, 1, 340,
                new BackEase { Amplitude = 0.8, EasingMode = EasingMode.EaseOut }, false);
        };
        return grid;
    }

    /// <summary>
    /// Dashes and gaps are each 1.7 stroke thicknesses, about 2 pixels at thickness 1.2, drawing a
    /// dotted ring.
    /// </summary>
    public static FrameworkElement PendingDot() => new Ellipse
    {
        Width = 14,
        Height = 14,
        Stroke = Ui.White(0.24),
        StrokeThickness = 1.2,
        StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 1.7, 1.7 }
    };
}
