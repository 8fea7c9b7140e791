/*
 * Builds the app's WinUI 3 visuals in code rather than XAML markup: a colour palette and brush
 * helpers, text factories, storyboard helpers, button and card factories, icon and illustration
 * drawing, and a few small custom controls. Most factories return a freshly built element tree and
 * hook pointer events on it to swap brushes on hover. Static state is read-only apart from two
 * lazily filled caches, the parsed button template and the loaded illustration bitmaps. Animations
 * are single DoubleAnimations aimed at transforms or Opacity, and Loop ties endless ones to an
 * element's Loaded and Unloaded events so they stop off screen. Icons are stroke paths parsed from
 * path-data strings on a 24-unit canvas and scaled by a Viewbox, falling back to sparkles for
 * unknown names. The Orb control keeps a phase and a progress value and rebuilds its ring layer
 * when either changes enough, while OrbBarView places it between two side slots.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using RalvoLin.Engine;

namespace RalvoLin;

/// <summary>
/// Shared controls and drawing helpers: buttons, cards, notices, stats,
/// page headers, icons, illustrations and the orb.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Palette shared across the UI, all fully opaque; translucent variants come from Alpha or
    /// Br(color, alpha), which replace the alpha channel rather than multiply it.
    /// </summary>
    public static readonly Color Blue = Rgb(92, 163, 232), Purple = Rgb(148, 122, 219), Teal = Rgb(77, 179, 168),
                                 Orange = Rgb(235, 148, 82), Red = Rgb(224, 97, 102), Green = Rgb(110, 217, 153),
                                 Gold = Rgb(255, 204, 92), Cyan = Rgb(122, 212, 255), Danger = Rgb(245, 67, 54),
                                 Title = Rgb(248, 250, 252);

    /// <summary>
    /// Font family fallback list: XAML tries each name in order, so a machine without the variable
    /// Display face gets plain Segoe UI.
    /// </summary>
    public static readonly FontFamily Display = new("Segoe UI Variable Display, Segoe UI");

    /// <summary>
    /// Takes channels in r, g, b, a order and reorders them for Color.FromArgb, which expects alpha
    /// first; a defaults to opaque.
    /// </summary>
    public static Color Rgb(byte r, byte g, byte b, byte a = 255) => Color.FromArgb(a, r, g, b);
    /// <summary>
    /// Replaces the alpha channel with a 0-1 fraction clamped and scaled to a byte, discarding the
    /// colour's own alpha. For example, 0.5 gives Round(127.5) = 128 and 1.4 is clamped to 255.
    /// </summary>
    public static Color Alpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);
    public static SolidColorBrush Br(Color color) => new(color);
    /// <summary>
    /// Brush with the alpha replaced through Alpha, so Br(Gold, 0.1) is Gold at about 10% opacity
    /// whatever alpha the colour carried.
    /// </summary>
    public static SolidColorBrush Br(Color color, double alpha) => new(Alpha(color, alpha));
    /// <summary>
    /// White at the given opacity, the main foreground and fill helper; unlike Alpha the fraction
    /// is not clamped here, so it is expected to lie between 0 and 1.
    /// </summary>
    public static SolidColorBrush White(double alpha) => new(Color.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255));
    /// <summary>
    /// Black counterpart of White, with the same 0 to 1 range expected.
    /// </summary>
    public static SolidColorBrush Black(double alpha) => new(Color.FromArgb((byte)Math.Round(alpha * 255), 0, 0, 0));

    /// <summary>
    /// Two-stop linear gradient whose points are in relative 0-1 units of the painted element, so
    /// the defaults run from the top-left corner to the bottom-right one.
    /// </summary>
    public static LinearGradientBrush Gradient(Color from, Color to, double x1 = 0, double y1 = 0, double x2 = 1, double y2 = 1)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2) };
        // Stops at offsets 0 and 1 make the blend span the whole distance from start point to end
        // point.
        brush.GradientStops.Add(new GradientStop { Color = from, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = to, Offset = 1 });
        return brush;
    }

    /// <summary>
    /// Scales each colour channel by factor and forces full opacity; the byte cast truncates, so
    /// Shade(Blue, 0.5) turns (92, 163, 232) into (46, 81, 116).
    /// </summary>
    public static Color Shade(Color color, double factor) =>
        Color.FromArgb(255, (byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor));

    /// <summary>
    /// White text at a given opacity with Normal weight by default. Non-wrapping text is trimmed
    /// with an ellipsis while wrapping text is never trimmed, so a one-line label cannot spill out
    /// of its slot. Selection is off here; Notice turns it back on for its message.
    /// </summary>
    public static TextBlock Text(string text, double size, double alpha = 1, Windows.UI.Text.FontWeight? weight = null, bool wrap = false) =>
        new()
        {
            Text = text,
            FontSize = size,
            Foreground = White(alpha),
            FontWeight = weight ?? Microsoft.UI.Text.FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            IsTextSelectionEnabled = false,
        };

    /// <summary>Numeric text in the Display font, semibold by default.</summary>
    public static TextBlock Number(string text, double size, Brush? brush = null, Windows.UI.Text.FontWeight? weight = null) =>
        new() { Text = text, FontSize = size, FontFamily = Display, FontWeight = weight ?? Microsoft.UI.Text.FontWeights.SemiBold, Foreground = brush ?? White(1), TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Shortens a path under the user's profile folder to a leading ~ for display.
    /// </summary>
    public static string ShortPath(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The match ignores case because Windows paths do. For example, "C:\Users\a\Desktop"
        // becomes "~\Desktop", while a sibling such as "C:\Users\ab" stays as it is. If no
        // profile folder is found, the path is returned as given.
        return string.IsNullOrEmpty(home) || !path.StartsWith(home, StringComparison.OrdinalIgnoreCase)
               || path.Length > home.Length && path[home.Length] is not ('\\' or '/') ? path : "~" + path[home.Length..];
    }

    /// <summary>Stroke-icon name for a feature id.</summary>
    public static string IconForFeature(string id) => id switch
    {
        "clean" => "sparkles",
        "work" => "hammer",
        "game" => "gamecontroller",
        "uninstall" => "xmark.app",
        "optimize" => "gauge",
        "analyze" => "chart.pie",
        "status" => "heart.text.square",
        "large" => "doc.badge.clock",
        "duplicates" => "doc.on.doc",
        "shredder" => "xmark.bin",
        "settings" => "gearshape",
        _ => "sparkles",
    };

    // MARK: - Animation helpers

    public static IconView Icon(string name, double size, Brush stroke, double weight = 2) =>
        new(name, size, stroke, weight);

    /// <summary>
    /// Runs a one-off animation of a double property on its own Storyboard. A null from leaves From
    /// unset, so the animation starts at the property's current value; ApplyScale relies on that to
    /// continue smoothly from wherever the previous scale stopped. dependent must be true for
    /// properties such as Width that cannot animate independently of the UI thread.
    /// </summary>
    public static void Animate(DependencyObject target, string property, double? from, double to, int ms, EasingFunctionBase? easing = null, bool dependent = false)
    {
        // Ease-out cubic by default: a fast start and a gentle settle.
        var animation = new DoubleAnimation { To = to, Duration = TimeSpan.FromMilliseconds(ms), EasingFunction = easing ?? new CubicEase { EasingMode = EasingMode.EaseOut }, EnableDependentAnimation = dependent };
        if (from is { } start) animation.From = start;
        // Target and property are attached to the animation itself, so the storyboard needs no
        // element names.
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        var board = new Storyboard();
        board.Children.Add(animation);
        // The storyboard is not kept, so it cannot be stopped later; it runs to the end and holds
        // the final value.
        board.Begin();
    }

    /// <summary>
    /// Keeps endless animations running while owner is in the visual tree. Begin runs at once and
    /// again on every Loaded, restarting from the From values, and Stop on Unloaded releases the
    /// animated values so nothing ticks off screen. The returned storyboard can also be stopped by
    /// the caller.
    /// </summary>
    public static Storyboard Loop(FrameworkElement owner, params DoubleAnimation[] animations)
    {
        var board = new Storyboard();
        foreach (var animation in animations) board.Children.Add(animation);
        board.Begin();
        // Both handlers are added once per Loop call and stay attached for the owner's lifetime.
        owner.Unloaded += (_, _) => board.Stop();
        owner.Loaded += (_, _) => board.Begin();
        return board;
    }

    /// <summary>
    /// Endless swing between from and to with sine easing. AutoReverse plays the return leg too, so
    /// one full cycle takes twice seconds: a value of 1.4 goes out and back in 2.8 s.
    /// </summary>
    public static DoubleAnimation Wave(DependencyObject target, string property, double from, double to, double seconds, bool dependent = false)
    {
        var animation = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromSeconds(seconds), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }, EnableDependentAnimation = dependent };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    /// <summary>
    /// Endless linear run that jumps back to from at each cycle; a span of exactly 360 degrees,
    /// such as -24 to 336, makes the jump invisible.
    /// </summary>
    public static DoubleAnimation Spin(DependencyObject target, string property, double from, double to, double seconds)
    {
        var animation = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromSeconds(seconds), RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    /// <summary>Adds a centered-origin CompositeTransform to an element and returns it.</summary>
    public static CompositeTransform Transform(UIElement element, double originX = 0.5, double originY = 0.5)
    {
        // Replaces any existing RenderTransform, so a second call on the same element discards the
        // first transform and anything animating it.
        var transform = new CompositeTransform();
        element.RenderTransform = transform;
        // Origin is relative, 0.5/0.5 being the centre, so rotation and scale pivot there.
        element.RenderTransformOrigin = new Point(originX, originY);
        return transform;
    }

    /// <summary>
    /// Without a XamlRoot the element is left as it is; otherwise opacity is forced to 0 first, so
    /// the fade always starts from invisible.
    /// </summary>
    public static void FadeIn(UIElement element, int ms = 280)
    {
        if (element.XamlRoot == null) return;
        element.Opacity = 0;
        Animate(element, "Opacity", 0, 1, ms);
    }

    // MARK: - Controls

    static ControlTemplate? _plain;

    /// <summary>
    /// A button with no default XAML chrome — every RalvoLin button is a plain
    /// ContentPresenter plus Opacity semantics for the disabled state. WinUI
    /// 3's default Button template inherits the app foreground and the native
    /// disabled-state visuals, which read as gray/yellow tints over the dark
    /// glass panels.
    /// </summary>
    static ControlTemplate Plain() => _plain ??= (ControlTemplate)XamlReader.Load(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">"
        + "<ContentPresenter Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" "
        + "BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"{TemplateBinding CornerRadius}\" "
        + "Padding=\"{TemplateBinding Padding}\" HorizontalContentAlignment=\"{TemplateBinding HorizontalContentAlignment}\" "
        + "VerticalContentAlignment=\"{TemplateBinding VerticalContentAlignment}\"/></ControlTemplate>");

    /// <summary>
    /// Button built on the cached Plain template, so its look comes only from the properties set
    /// here. MinWidth and MinHeight are zeroed so small icon buttons can size to their content, and
    /// the outline is 1 px only when a border brush is given; otherwise a transparent brush at zero
    /// thickness is used.
    /// </summary>
    public static Button PlainButton(UIElement content, CornerRadius radius, Brush background, Brush? border = null, Thickness? padding = null)
    {
        var button = new Button
        {
            Template = Plain(),
            Content = content,
            Background = background,
            BorderBrush = border ?? Br(Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(border != null ? 1 : 0),
            CornerRadius = radius,
            Padding = padding ?? new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            UseSystemFocusVisuals = false,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Disabled styling comes only from this handler, because the template has no disabled
        // visual state. It fires on changes only, which suits a new Button since it starts
        // enabled.
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.45;
        return button;
    }

    /// <summary>Height-34 capsule button with a gradient/translucent fill, subtle border and press state.</summary>
    public static Button FlowButton(string title, string? icon = null, FlowKind kind = FlowKind.Secondary)
    {
        // Resting fill per kind; each call builds a new brush.
        Brush Fill() => kind switch
        {
            FlowKind.Primary => Gradient(Rgb(79, 163, 255), Rgb(56, 122, 235)),
            FlowKind.Destructive => Gradient(Danger, Alpha(Danger, 0.82)),
            _ => White(0.09),
        };
        // Hover fill: PointerEntered below assigns it and PointerExited puts Fill() back.
        Brush Press() => kind switch
        {
            FlowKind.Primary => Gradient(Rgb(98, 176, 255), Rgb(72, 136, 247)),
            FlowKind.Destructive => Gradient(Rgb(250, 90, 78), Alpha(Rgb(250, 90, 78), 0.86)),
            _ => White(0.16),
        };
        // The icon, if any, comes before the 13 px semibold title, with 7 px between them.
        var content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null) content.Children.Add(Icon(icon, 13, White(1), 2.3));
        content.Children.Add(Text(title, 13, 1, Microsoft.UI.Text.FontWeights.SemiBold));
        // Only Secondary gets a visible outline; the filled Primary and Destructive kinds are
        // borderless. The 17 corner radius is half the 34 height set below, which makes the ends
        // fully round.
        var button = PlainButton(content, new CornerRadius(17), Fill(),
            border: kind == FlowKind.Secondary ? White(0.14) : null,
            padding: new Thickness(16, 0, 16, 0));
        button.Height = 34;
        button.PointerEntered += (_, _) => button.Background = Press();
        button.PointerExited += (_, _) => button.Background = Fill();
        return button;
    }

    /// <summary>34x34 round icon button.</summary>
    public static Button FlowIconButton(string icon, string tip)
    {
        // A 34 x 34 square with corner radius 17 draws as a circle; the tooltip is the only text
        // label, since the button shows just an icon.
        var button = PlainButton(Icon(icon, 14, White(0.85), 2.2), new CornerRadius(17), White(0.08), White(0.12));
        button.Width = 34;
        button.Height = 34;
        button.PointerEntered += (_, _) => button.Background = White(0.15);
        button.PointerExited += (_, _) => button.Background = White(0.08);
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    /// <summary>Small pill: icon + title in white/78.</summary>
    public static Button Pill(string title, string? icon = null)
    {
        // One brush is shared by the label and the glyph at rest, and Hover swaps both together.
        var glyphColor = White(0.78);
        var content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        IconView? glyph = null;
        if (icon != null)
        {
            glyph = Icon(icon, 11, glyphColor, 2.6);
            content.Children.Add(glyph);
        }
        var label = Text(title, 12, 1, Microsoft.UI.Text.FontWeights.Medium);
        label.Foreground = glyphColor;
        content.Children.Add(label);
        // Height 28 with corner radius 14 gives a full capsule, with 11 px of side padding.
        var button = PlainButton(content, new CornerRadius(14), White(0.06), White(0.1), new Thickness(11, 0, 11, 0));
        button.Height = 28;
        // Brightens the background and foreground only while the button is enabled, so a disabled
        // pill keeps its resting colours under the pointer. IsEnabled is read when the event
        // fires, so enabling the pill later takes effect on the next pointer entry.
        void Hover(bool over)
        {
            button.Background = White(over && button.IsEnabled ? 0.12 : 0.06);
            var fill = White(over && button.IsEnabled ? 0.96 : 0.78);
            label.Foreground = fill;
            if (glyph != null) glyph.Stroke = fill;
        }
        button.PointerEntered += (_, _) => Hover(true);
        button.PointerExited += (_, _) => Hover(false);
        return button;
    }

    /// <summary>
    /// Translucent card: a 5.5% white fill and a 10% white outline over whatever lies behind it,
    /// with uniform padding.
    /// </summary>
    public static Border GlassCard(UIElement content, double padding = 18) => new()
    {
        Background = White(0.055),
        BorderBrush = White(0.1),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(18),
        Padding = new Thickness(padding),
        Child = content,
    };

    public static Border Badge(string text, Color? tint = null)
    {
        // Default tint is white with alpha 179. Because Br replaces alpha, the tint's alpha is
        // folded into the fill and border fractions: by default the fill becomes 0.14 x 179/255 ≈
        // 0.098, about 25 of 255, while an opaque tint gets the full 0.14. The text uses the tint
        // as is, alpha included.
        var color = tint ?? Rgb(255, 255, 255, 179);
        return new Border
        {
            Background = Br(color, 0.14 * (color.A / 255d)),
            BorderBrush = Br(color, 0.22 * (color.A / 255d)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(8, 3, 8, 3),
            Child = new TextBlock { Text = text, FontSize = 10.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Br(color) },
        };
    }

    /// <summary>Tinted info/warning/error notice.</summary>
    public static Border Notice(string message, NoticeKind kind = NoticeKind.Info)
    {
        // Kind picks both tint and glyph; any value other than Warning or Error, Info included,
        // falls to cyan and the info icon.
        var color = kind switch { NoticeKind.Warning => Gold, NoticeKind.Error => Red, _ => Cyan };
        var icon = kind switch { NoticeKind.Warning => "exclamationmark.triangle", NoticeKind.Error => "xmark.circle", _ => "info.circle" };
        // The icon column takes its natural width and the message fills the rest, so long text
        // wraps beside the icon instead of under it.
        var row = new Grid { ColumnSpacing = 9 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = Icon(icon, 14, Br(color), 2);
        // Top alignment with a 1 px nudge keeps the icon level with the first line of a wrapped
        // message.
        glyph.Margin = new Thickness(0, 1, 0, 0);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(glyph);
        var text = Text(message, 12.5, 0.8, null, wrap: true);
        // Overrides Text's default so the message can be selected and copied.
        text.IsTextSelectionEnabled = true;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return new Border
        {
            Background = Br(color, 0.1),
            BorderBrush = Br(color, 0.22),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Child = row,
        };
    }

    /// <summary>
    /// Stacks a title, a large value and an optional subtitle in a card; without a subtitle the
    /// card has just two lines.
    /// </summary>
    public static Border Stat(string title, string value, string? subtitle = null, Color? tint = null)
    {
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(Text(title, 11.5, 0.56, wrap: false));
        // Tint defaults to opaque white, so untinted values stand out against the 56% title.
        content.Children.Add(Number(value, 22, Br(tint ?? Microsoft.UI.Colors.White)));
        if (subtitle != null) content.Children.Add(Text(subtitle, 11, 0.48, wrap: false));
        return new Border
        {
            Background = White(0.055),
            BorderBrush = White(0.08),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Child = content,
        };
    }

    /// <summary>Checkbox row: a plain button holding a check box and its label.</summary>
    public static Button FlowCheckbox(string title, Action<bool> changed, bool initial = false)
    {
        // The checked state lives only in the captured on variable; the mark is never read back.
        var mark = new CheckMark();
        var label = Text(title, 12, 0.78, Microsoft.UI.Text.FontWeights.Medium, wrap: true);
        var content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 7 };
        content.Children.Add(mark);
        content.Children.Add(label);
        // initial sets the starting mark without calling changed, so the callback reports only
        // user toggles.
        bool on = initial;
        mark.Set(on ? CheckState.On : CheckState.Off);
        // A transparent background, unlike a null one, keeps the whole row hit-testable, so clicks
        // on the gap between box and label still count.
        var button = PlainButton(content, new CornerRadius(14), Br(Color.FromArgb(0, 0, 0, 0)), null, new Thickness(9, 4, 9, 4));
        // Content is left-aligned so box and label sit at the start of the row instead of
        // centring.
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.PointerEntered += (_, _) => { button.Background = White(0.08); label.Foreground = White(0.96); };
        button.PointerExited += (_, _) => { button.Background = Br(Color.FromArgb(0, 0, 0, 0)); label.Foreground = White(0.78); };
        // Each click flips the state, redraws the mark and only then reports the new value.
        button.Click += (_, _) =>
        {
            on = !on;
            mark.Set(on ? CheckState.On : CheckState.Off);
            changed(on);
        };
        return button;
    }

    /// <summary>Centered icon + title + message empty state.</summary>
    public static StackPanel EmptyState(string icon, string title, string message)
    {
        // Centred column with 38 px of padding above and below.
        var content = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 38, 0, 38) };
        var glyph = Icon(icon, 38, White(0.32), 1.4);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(glyph);
        var heading = Text(title, 16, 0.85, Microsoft.UI.Text.FontWeights.SemiBold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(heading);
        var body = Text(message, 12.5, 0.52, null, wrap: true);
        // The message wraps within 380 px and is centred line by line, so wide pages still show a
        // narrow block of text.
        body.MaxWidth = 380;
        body.TextAlignment = TextAlignment.Center;
        content.Children.Add(body);
        return content;
    }

    /// <summary>Category glyph tile: gradient rounded square + centered icon.</summary>
    public static Grid CategoryTile(string icon, Color from, Color to, double size)
    {
        // Corner radius and glyph scale with size, so the tile keeps its shape: a 50 px tile gets
        // 12 px corners and a 21 px glyph.
        var tile = new Grid { Width = size, Height = size };
        tile.Children.Add(new Border { CornerRadius = new CornerRadius(size * 0.24), Background = Gradient(from, to, 0, 0, 1, 1), BorderBrush = White(0.18), BorderThickness = new Thickness(1) });
        var glyph = Icon(icon, size * 0.42, White(0.94), 2.1);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        tile.Children.Add(glyph);
        return tile;
    }

    /// <summary>Path row: icon tile + title/subtitle, right-aligned value, optional chevron.</summary>
    public static Grid FlowPathRow(string icon, string title, string? subtitle, string value, Color tint, bool chevron = false)
    {
        // Four columns: tile, text (star, taking the remaining width), value and optional chevron.
        // The transparent background makes the whole row hit-testable.
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 8, 0, 8), Background = Br(Color.FromArgb(0, 0, 0, 0)) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tile = new Grid { Width = 34, Height = 34 };
        // The tint at 16% behind a glyph drawn in the full tint.
        tile.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = Br(tint, 0.16) });
        var glyph = Icon(icon, 15, Br(tint), 2);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        tile.Children.Add(glyph);
        row.Children.Add(tile);
        var texts = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Text(title, 13.5, 0.94, Microsoft.UI.Text.FontWeights.Medium));
        // The subtitle is optional; when it is null the title sits alone in the centred stack.
        if (subtitle != null)
        {
            var detail = Text(subtitle, 11.5, 0.48);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            texts.Children.Add(detail);
        }
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);
        var amount = Number(value, 13, White(0.82));
        amount.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(amount, 2);
        row.Children.Add(amount);
        // The chevron goes in the last Auto column, which collapses to zero width when there is
        // none.
        if (chevron)
        {
            var arrow = Icon("chevron.right", 11, White(0.32), 2.6);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(arrow, 3);
            row.Children.Add(arrow);
        }
        return row;
    }

    /// <summary>
    /// Page header: 54px illustration or gradient icon tile + 26px Display
    /// title + subtitle on the left, trailing element pinned right.
    /// </summary>
    public static Grid PageHeader(string icon, string title, string subtitle, Color from, Color to,
        string? illustration = null, FrameworkElement? trailing = null)
    {
        // An illustration key, when given, takes the place of the icon tile; from and to only
        // colour that fallback tile.
        FrameworkElement glyph = illustration != null ? IllustrationImage(illustration, 54) : HeaderTile(icon, from, to);
        var texts = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var heading = Text(title, 26, 1, Microsoft.UI.Text.FontWeights.Bold);
        heading.FontFamily = Display;
        texts.Children.Add(heading);
        // The subtitle wraps but is capped at two lines.
        var detail = Text(subtitle, 13, 0.68, wrap: true);
        detail.MaxLines = 2;
        texts.Children.Add(detail);
        // Columns follow FlowPathRow: glyph, star text column and an Auto trailing slot that stays
        // empty when trailing is null.
        var grid = new Grid { ColumnSpacing = 15, Padding = new Thickness(32, 57, 32, 18) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(glyph);
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        if (trailing != null)
        {
            // trailing is changed in place: its vertical alignment and grid column are
            // overwritten.
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }
        return grid;
    }

    /// <summary>
    /// A 54 px gradient tile with 15 px corners and a 24 px glyph, the same size PageHeader gives
    /// an illustration, so headers line up either way.
    /// </summary>
    static Grid HeaderTile(string icon, Color from, Color to)
    {
        var tile = new Grid { Width = 54, Height = 54 };
        tile.Children.Add(new Border { CornerRadius = new CornerRadius(15), Background = Gradient(from, to, 0, 0, 1, 1), BorderBrush = White(0.18), BorderThickness = new Thickness(1) });
        var glyph = Icon(icon, 24, White(1), 2.1);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        tile.Children.Add(glyph);
        return tile;
    }

    // MARK: - Illustration art

    /// <summary>Illustration names: work/game/large map to their own art keys.</summary>
    public static string IllustrationKey(string featureId) => featureId switch
    {
        "work" => "workClean",
        "game" => "gameClean",
        "large" => "largeFiles",
        _ => featureId,
    };

    /// <summary>Per-key tint, else cyan.</summary>
    public static Color IllustrationTint(string key) => IllustrationTints.TryGetValue(key, out var tint) ? tint : Cyan;

    /// <summary>
    /// Stroke path data for each icon name, drawn by IconView on a 24 x 24 canvas; a name not found
    /// here falls back to the sparkles entry.
    /// </summary>
    static readonly Dictionary<string, string> Icons = new()
    {
        ["sparkles"] = "M9.937 15.5A2 2 0 0 0 8.5 14.063l-6.135-1.582a.5.5 0 0 1 0-.962L8.5 9.936A2 2 0 0 0 9.937 8.5l1.582-6.135a.5.5 0 0 1 .963 0L14.063 8.5A2 2 0 0 0 15.5 9.937l6.135 1.581a.5.5 0 0 1 0 .964L15.5 14.063a2 2 0 0 0-1.437 1.437l-1.582 6.135a.5.5 0 0 1-.963 0z M20 3v4 M22 5h-4 M4 17v2 M5 18H3",
        ["xmark.app"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M9 9l6 6 M15 9l-6 6",
        ["gauge"] = "M12 14l4-4 M3.34 19a10 10 0 1 1 17.32 0",
        ["chart.pie"] = "M21 12c.552 0 1.005-.449.95-.998a10 10 0 0 0-8.953-8.951c-.55-.055-.998.398-.998.95v8a1 1 0 0 0 1 1z M21.21 15.89A10 10 0 1 1 8 2.83",
        ["heart.text.square"] = "M22 12h-2.48a2 2 0 0 0-1.93 1.46l-2.35 8.36a.25.25 0 0 1-.48 0L9.24 2.18a.25.25 0 0 0-.48 0l-2.35 8.36A2 2 0 0 1 4.49 12H2",
        ["doc.badge.clock"] = "M16 22h2a2 2 0 0 0 2-2V7l-5-5H6a2 2 0 0 0-2 2v3 M14 2v4a2 2 0 0 0 2 2h4 M8 14v2.2l1.6 1 M14 16a6 6 0 1 1-12 0 6 6 0 0 1 12 0z",
        ["doc.on.doc"] = "M10 8h10a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H10a2 2 0 0 1-2-2V10a2 2 0 0 1 2-2z M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2",
        ["xmark.bin"] = "M3 6h18 M19 6v14c0 1-1 2-2 2H7c-1 0-2-1-2-2V6 M8 6V4c0-1 1-2 2-2h4c1 0 2 1 2 2v2 M10 11l4 4 M14 11l-4 4",
        ["hammer"] = "M15 12l-8.373 8.373a1 1 0 1 1-3-3L12 9 M18 15l4-4 M21.5 11.5l-1.914-1.914A2 2 0 0 1 19 8.172V7l-2.26-2.26a6 6 0 0 0-4.202-1.756L9 2.96l.92.82A6.18 6.18 0 0 1 12 8.4V10l2 2h1.172a2 2 0 0 1 1.414.586L18.5 14.5",
        ["gamecontroller"] = "M6 11h4 M8 9v4 M15 12h.01 M18 10h.01 M17.32 5H6.68a4 4 0 0 0-3.978 3.59C2.604 9.416 2 14.456 2 16a3 3 0 0 0 3 3c1 0 1.5-.5 2-1l1.414-1.414A2 2 0 0 1 9.828 16h4.344a2 2 0 0 1 1.414.586L17 18c.5.5 1 1 2 1a3 3 0 0 0 3-3c0-1.545-.604-6.584-.685-7.258A4 4 0 0 0 17.32 5z",
        ["gearshape"] = "M9.671 4.136a2.34 2.34 0 0 1 4.659 0 2.34 2.34 0 0 0 3.319 1.915 2.34 2.34 0 0 1 2.33 4.033 2.34 2.34 0 0 0 0 3.831 2.34 2.34 0 0 1-2.33 4.033 2.34 2.34 0 0 0-3.319 1.915 2.34 2.34 0 0 1-4.659 0 2.34 2.34 0 0 0-3.32-1.915 2.34 2.34 0 0 1-2.33-4.033 2.34 2.34 0 0 0 0-3.831A2.34 2.34 0 0 1 6.35 6.051a2.34 2.34 0 0 0 3.319-1.915z M15 12a3 3 0 1 1-6 0 3 3 0 0 1 6 0z",
        ["sidebar.left"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M9 3v18",
        ["arrow.clockwise"] = "M21 12a9 9 0 1 1-9-9c2.52 0 4.93 1 6.74 2.74L21 8 M21 3v5h-5",
        ["arrow.counterclockwise"] = "M3 12a9 9 0 1 0 9-9 9.75 9.75 0 0 0-6.74 2.74L3 8 M3 3v5h5",
        ["checkmark"] = "M20 6L9 17l-5-5",
        ["checkmark.circle"] = "M21.801 10A10 10 0 1 1 17 3.335 M9 11l3 3L22 4",
        ["info.circle"] = "M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0z M12 16v-4 M12 8h.01",
        ["exclamationmark.triangle"] = "M21.73 18l-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3z M12 9v4 M12 17h.01",
        ["xmark.circle"] = "M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0z M15 9l-6 6 M9 9l6 6",
        ["plus"] = "M5 12h14 M12 5v14",
        ["folder"] = "M20 20a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-7.9a2 2 0 0 1-1.69-.9L9.6 3.9A2 2 0 0 0 7.93 3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2z",
        ["chevron.right"] = "M9 18l6-6-6-6",
        ["chevron.left"] = "M15 18l-6-6 6-6",
        ["chevron.down"] = "M6 9l6 6 6-6",
        ["chevron.up"] = "M18 15l-6-6-6 6",
        ["desktopcomputer"] = "M4 3h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M8 21h8 M12 17v4",
        ["lock"] = "M5 11h14a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-7a2 2 0 0 1 2-2z M7 11V7a5 5 0 0 1 10 0v4",
        ["shield.check"] = "M20 13c0 5-3.5 7.5-7.66 8.95a1 1 0 0 1-.67-.01C7.5 20.5 4 18 4 13V6a1 1 0 0 1 1-1c2 0 4.5-1.2 6.24-2.72a1.17 1.17 0 0 1 1.52 0C14.51 3.81 17 5 19 5a1 1 0 0 1 1 1z M9 12l2 2 4-4",
        ["wand"] = "M15 4V2 M15 16v-2 M8 9h2 M20 9h2 M17.8 11.8L19 13 M15 9h.01 M17.8 6.2L19 5 M3 21l9-9 M12.2 6.2L11 5",
        ["magnifyingglass"] = "M21 21l-4.34-4.34 M19 11a8 8 0 1 1-16 0 8 8 0 0 1 16 0z",
        ["arrow.right"] = "M5 12h14 M12 5l7 7-7 7",
        ["arrow.up.right"] = "M7 7h10v10 M7 17L17 7",
        ["xmark"] = "M18 6L6 18 M6 6l12 12",
        ["file"] = "M15 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V7z M14 2v4a2 2 0 0 0 2 2h4",
        ["shippingbox"] = "M11 21.73a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73z M12 22V12 M3.29 7L12 12l8.71-5 M7.5 4.27l9 5.15",
        ["iphone"] = "M7 2h10a2 2 0 0 1 2 2v16a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2z M12 18h.01",
        ["doc.text"] = "M15 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V7z M14 2v4a2 2 0 0 0 2 2h4 M10 9H8 M16 13H8 M16 17H8",
        ["film"] = "M4 3h16a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M7 3v18 M17 3v18 M2 12h20 M2 7.5h5 M2 16.5h5 M17 7.5h5 M17 16.5h5",
        ["database"] = "M12 8c4.97 0 9-1.34 9-3s-4.03-3-9-3-9 1.34-9 3 4.03 3 9 3z M3 5v14c0 1.66 4.03 3 9 3s9-1.34 9-3V5 M3 12c0 1.66 4.03 3 9 3s9-1.34 9-3",
        ["flag"] = "M4 15s1-1 4-1 5 2 8 2 4-1 4-1V3s-1 1-4 1-5-2-8-2-4 1-4 1z M4 22v-7",
        ["trophy"] = "M6 9H4.5a2.5 2.5 0 0 1 0-5H6 M18 9h1.5a2.5 2.5 0 0 0 0-5H18 M4 22h16 M10 14.66V17c0 .55-.47.98-1.04 1.21C7.85 18.75 7 20.24 7 22 M14 14.66V17c0 .55.47.98 1.04 1.21C16.15 18.75 17 20.24 17 22 M18 2H6v7a6 6 0 0 0 12 0V2z",
        ["code"] = "M16 18l6-6-6-6 M8 6l-6 6 6 6",
        ["trash"] = "M3 6h18 M19 6v14c0 1-1 2-2 2H7c-1 0-2-1-2-2V6 M8 6V4c0-1 1-2 2-2h4c1 0 2 1 2 2v2 M10 11v6 M14 11v6",
        ["archivebox"] = "M21 8v13H3V8 M1 3h22v5H1z M10 12h4",
        ["cursorarrow.click.2"] = "M9 9l5 12 1.774-5.226L21 14 9 9z M16.071 16.071l4.243 4.243 M7.188 2.239l.777 2.897 M5.136 7.965l-2.898-.777 M13.95 4.05l-2.122 2.122 M5.05 13.95l2.122-2.122",
        ["bolt.horizontal.circle"] = "M4 14a1 1 0 0 1-.78-1.63l9.9-10.2a.5.5 0 0 1 .86.46l-1.92 6.02A1 1 0 0 0 13 10h7a1 1 0 0 1 .78 1.63l-9.9 10.2a.5.5 0 0 1-.86-.46l1.92-6.02A1 1 0 0 0 11 14z",
        ["house"] = "M15 21v-8a1 1 0 0 0-1-1h-4a1 1 0 0 0-1 1v8 M3 10a2 2 0 0 1 .709-1.528l7-5.999a2 2 0 0 1 2.582 0l7 5.999A2 2 0 0 1 21 10v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z",
        ["folder.badge.plus"] = "M12 10v6 M9 13h6 M20 20a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-7.9a2 2 0 0 1-1.69-.9L9.6 3.9A2 2 0 0 0 7.93 3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2z",
        ["chevron.up.chevron.down"] = "M7 15l5 5 5-5 M7 9l5-5 5 5",
        ["glasses"] = "M10 15a4 4 0 1 1-8 0 4 4 0 0 1 8 0z M22 15a4 4 0 1 1-8 0 4 4 0 0 1 8 0z M14 15a2 2 0 0 0-2-2 2 2 0 0 0-2 2 M2.5 13L5 7c.7-1.3 1.4-2 3-2 M21.5 13L19 7c-.7-1.3-1.5-2-3-2",
        ["sliders.vertical"] = "M4 21v-7 M4 10V3 M12 21v-9 M12 8V3 M20 21v-5 M20 12V3 M2 14h4 M10 8h4 M18 16h4",
        ["list.bullet"] = "M3 12h.01 M3 18h.01 M3 6h.01 M8 12h13 M8 18h13 M8 6h13",
        ["globe"] = "M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0z M2 12h20 M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z",
        ["equal.square"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M8 9.5h8 M8 14.5h8",
        ["square.stack.3d.up"] = "M12.83 2.18a2 2 0 0 0-1.66 0L2.6 6.08a1 1 0 0 0 0 1.84l8.57 3.9a2 2 0 0 0 1.66 0l8.58-3.9a1 1 0 0 0 0-1.83z M2 12a1 1 0 0 0 .58.91l8.57 3.9a2 2 0 0 0 1.66 0l8.58-3.9A1 1 0 0 0 22 12 M2 17a1 1 0 0 0 .58.91l8.57 3.9a2 2 0 0 0 1.66 0l8.58-3.9A1 1 0 0 0 22 17",
    };

    /// <summary>
    /// Tints keyed by illustration key as produced by IllustrationKey; any other key gets Cyan
    /// through IllustrationTint.
    /// </summary>
    static readonly Dictionary<string, Color> IllustrationTints = new()
    {
        ["clean"] = Rgb(97, 163, 255), ["workClean"] = Rgb(84, 179, 255), ["gameClean"] = Rgb(148, 117, 250),
        ["uninstall"] = Rgb(168, 133, 250), ["optimize"] = Rgb(255, 158, 77), ["analyze"] = Rgb(82, 219, 194),
        ["largeFiles"] = Rgb(255, 184, 82), ["duplicates"] = Rgb(87, 219, 179), ["shredder"] = Rgb(133, 158, 235),
    };

    /// <summary>
    /// Bitmaps per illustration key, filled on first use and never cleared in this code, so each
    /// PNG is decoded once and shared by every Image that shows it.
    /// </summary>
    static readonly Dictionary<string, BitmapImage> ImageCache = new();

    public static FrameworkElement IllustrationImage(string key, double size)
    {
        // Illustrations are looked up as key.png in an Illustrations folder beside the app
        // binaries.
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Illustrations", key + ".png");
        if (File.Exists(path))
        {
            // Caching happens only once the file exists, so a PNG that appears later is picked up
            // on the next call.
            if (!ImageCache.TryGetValue(key, out var image)) ImageCache[key] = image = new BitmapImage(new Uri(path));
            return new Microsoft.UI.Xaml.Controls.Image { Source = image, Width = size, Height = size, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, IsHitTestVisible = false };
        }
        // Missing art falls back to a sparkles stroke icon at 60% of the size in the key's tint,
        // inside a grid of the full size so layout matches the image case.
        var fallback = Icon("sparkles", size * 0.6, Br(IllustrationTint(key)), 2);
        fallback.HorizontalAlignment = HorizontalAlignment.Center;
        fallback.VerticalAlignment = VerticalAlignment.Center;
        var panel = new Grid { Width = size, Height = size };
        panel.Children.Add(fallback);
        return panel;
    }

    /// <summary>Glowing aura, rings, optional sweep arc and the (looped) illustration.</summary>
    public static Grid IllustrationView(string key, double side, IllustrationMode mode = IllustrationMode.Idle)
    {
        // Layers are added back to front: glow, outer ring, tinted arc, optional sweep,
        // illustration, then the Done badge. Only Working mode animates; its animations are
        // collected here and started together by Loop at the end.
        var tint = IllustrationTint(key);
        var view = new Grid { Width = side, Height = side };
        var active = mode == IllustrationMode.Working;
        var animations = new List<DoubleAnimation>();

        // The glow is 4% larger than the view, so it spills slightly past it; its radial fill
        // fades from 30% tint near the centre to fully transparent at the edge.
        var glow = new Ellipse
        {
            Width = side * 1.04,
            Height = side * 1.04,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5,
                GradientStops = { new GradientStop { Color = Alpha(tint, 0.3), Offset = 0.12 }, new GradientStop { Color = Alpha(tint, 0), Offset = 1 } },
            },
        };
        view.Children.Add(glow);
        // Pulses between 65% and full opacity, one full pulse every 2.6 s.
        if (active) animations.Add(Wave(glow, "Opacity", 0.65, 1, 1.3));

        // Rings behind the illustration
        var outerRing = new Ellipse { Width = side * 0.84, Height = side * 0.84, Stroke = White(0.08), StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        view.Children.Add(outerRing);
        // Working draws a shorter, brighter and thicker arc (22% of the circle, 80% tint, 2.5 px)
        // than the other modes (34%, 30% tint, 1.5 px).
        var innerRing = Arc(side * 0.92, active ? 0.22 : 0.34, Br(tint, active ? 0.8 : 0.3), active ? 2.5 : 1.5);
        var innerRingTransform = Transform(innerRing);
        // Starting angle of -24 degrees; the spin below starts from the same angle, so the arc
        // does not jump when it begins turning.
        innerRingTransform.Rotation = -24;
        view.Children.Add(innerRing);
        // One clockwise turn every 3.2 s.
        if (active) animations.Add(Spin(innerRingTransform, "Rotation", -24, 336, 3.2));
        if (active)
        {
            // A white sweep arc covering 13% of a circle, present only while working. It starts at
            // 40 degrees and turns counterclockwise, 40 to -320, every 5.3 s, against the tinted
            // arc.
            var sweep = Arc(side * 0.84, 0.13, White(0.35), 1.5);
            var sweepTransform = Transform(sweep);
            sweepTransform.Rotation = 40;
            view.Children.Add(sweep);
            animations.Add(Spin(sweepTransform, "Rotation", 40, -320, 5.3));
        }

        // The illustration takes 68% of the side.
        var img = IllustrationImage(key, side * 0.68);
        img.HorizontalAlignment = HorizontalAlignment.Center;
        img.VerticalAlignment = VerticalAlignment.Center;
        // Motion origin: bottom center for "clean", else the center.
        var imgTransform = Transform(img, 0.5, key == "clean" ? 1 : 0.5);
        view.Children.Add(img);
        // Per-key motion acts on the image's own transform, so it moves the art without touching
        // the rings.
        if (active) animations.AddRange(Motion(key, imgTransform, side));

        if (mode == IllustrationMode.Done)
        {
            // The badge side is 19% of the view with an 18 px minimum: a 120 px view gets 22.8 px,
            // an 80 px view 18 px.
            var badgeSide = Math.Max(18, side * 0.19);
            var badge = new Grid { Width = badgeSide, Height = badgeSide, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Green vertical gradient disc with a white outline at least 1.5 px thick.
            badge.Children.Add(new Ellipse { Fill = Gradient(Rgb(115, 235, 158), Rgb(46, 184, 122), 0.5, 0, 0.5, 1), Stroke = White(0.85), StrokeThickness = Math.Max(1.5, badgeSide * 0.06) });
            var mark = Icon("checkmark", badgeSide * 0.5, White(1), 3.4);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            badge.Children.Add(mark);
            var badgeTransform = Transform(badge);
            // Starts offset toward the bottom right (25% and 24% of the side), shrunk to 0.2 and
            // transparent, so it stays invisible until the pop-in runs.
            badgeTransform.TranslateX = side * 0.25;
            badgeTransform.TranslateY = side * 0.24;
            badgeTransform.ScaleX = 0.2;
            badgeTransform.ScaleY = 0.2;
            badge.Opacity = 0;
            view.Children.Add(badge);
            // The pop-in is built and started on every Loaded, so reattaching the view replays it.
            view.Loaded += (_, _) =>
            {
                // BackEase overshoots past 1 before settling, giving a springy pop. All three
                // animations wait 150 ms, and the fade ends well before the scale settles (220 ms
                // against 520 ms).
                var spring = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.9 };
                var scaleX = new DoubleAnimation { From = 0.2, To = 1, BeginTime = TimeSpan.FromMilliseconds(150), Duration = TimeSpan.FromMilliseconds(520), EasingFunction = spring };
                var scaleY = new DoubleAnimation { From = 0.2, To = 1, BeginTime = TimeSpan.FromMilliseconds(150), Duration = TimeSpan.FromMilliseconds(520), EasingFunction = spring };
                var fade = new DoubleAnimation { From = 0, To = 1, BeginTime = TimeSpan.FromMilliseconds(150), Duration = TimeSpan.FromMilliseconds(220) };
                Storyboard.SetTarget(scaleX, badgeTransform);
                Storyboard.SetTargetProperty(scaleX, "ScaleX");
                Storyboard.SetTarget(scaleY, badgeTransform);
                Storyboard.SetTargetProperty(scaleY, "ScaleY");
                Storyboard.SetTarget(fade, badge);
                Storyboard.SetTargetProperty(fade, "Opacity");
                var board = new Storyboard();
                board.Children.Add(scaleX);
                board.Children.Add(scaleY);
                board.Children.Add(fade);
                board.Begin();
            };
        }

        // Idle and Done produce no looping animations, so no Loop storyboard is created for them.
        if (animations.Count > 0) Loop(view, animations.ToArray());
        return view;
    }

    /// <summary>
    /// Yields the looping animations that move the illustration while working, chosen by key.
    /// Offsets scale with side, so in a 200 px view the clean bob is ±0.8 px and the optimize shake
    /// ±4.4 px. As an iterator it builds nothing until enumerated, which AddRange does at once.
    /// </summary>
    static IEnumerable<DoubleAnimation> Motion(string key, CompositeTransform pose, double side)
    {
        switch (key)
        {
            case "clean":
                // Rocks ±5 degrees with a 0.86 s full cycle about the bottom-centre origin that
                // IllustrationView sets for this key, plus a slow bob.
                yield return Wave(pose, "Rotation", -5, 5, 0.43);
                yield return Wave(pose, "TranslateY", -side * 0.004, side * 0.004, 1.4);
                break;
            case "optimize":
                // X and Y use opposite signs and the same period, so the art shakes back and forth
                // along a diagonal.
                yield return Wave(pose, "TranslateX", -side * 0.022, side * 0.022, 0.6);
                yield return Wave(pose, "TranslateY", side * 0.022, -side * 0.022, 0.6);
                break;
            case "shredder":
                // A quick vertical dip of 1.4% of the side, plus a very fast sideways jitter of 33
                // ms each way.
                yield return Wave(pose, "TranslateY", 0, side * 0.014, 0.3);
                yield return Wave(pose, "TranslateX", -side * 0.0025, side * 0.0025, 0.033);
                break;
            case "largeFiles":
                // Sway and tilt share a 0.9 s period so they stay in step, while the bob runs on
                // its own period.
                yield return Wave(pose, "TranslateX", -side * 0.03, side * 0.03, 0.9);
                yield return Wave(pose, "Rotation", -3, 3, 0.9);
                yield return Wave(pose, "TranslateY", -side * 0.009, side * 0.009, 1.4);
                break;
            default: // bob + tilt + squash-stretch
                yield return Wave(pose, "TranslateY", -side * 0.018, side * 0.018, 1.4);
                yield return Wave(pose, "Rotation", -1.8, 1.8, 2.4);
                // ScaleX and ScaleY share the same range and period, so together they scale the
                // art uniformly between 98.5% and 101.5%.
                yield return Wave(pose, "ScaleX", 0.985, 1.015, 1.2);
                yield return Wave(pose, "ScaleY", 0.985, 1.015, 1.2);
                break;
        }
    }

    /// <summary>Arc starting at the 12 o'clock point covering the specified fraction of the circle.</summary>
    static Canvas Arc(double diameter, double fraction, Brush stroke, double thickness)
    {
        // The canvas matches the circle's size so the ArcPath coordinates line up; it is centred
        // in its parent and ignores hit tests.
        var canvas = new Canvas { Width = diameter, Height = diameter, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        canvas.Children.Add(ArcPath(diameter, 0, fraction, stroke, thickness));
        return canvas;
    }

    /// <summary>Arc from <paramref name="startTurn"/> to <paramref name="endTurn"/> fractions of the turn (12 o'clock = 0).</summary>
    public static Microsoft.UI.Xaml.Shapes.Path ArcPath(double diameter, double startTurn, double endTurn, Brush stroke, double thickness)
    {
        // The radius is reduced by half the stroke thickness so the stroke stays inside the
        // diameter box: diameter 100 and thickness 2 give radius 49 and centre 50.
        double radius = (diameter - thickness) / 2, center = diameter / 2;
        // Turns a fraction of a full turn into a point, with 0 at 12 o'clock and growing
        // clockwise; with the numbers above, turn 0 is (50, 1) and turn 0.25 is (99, 50). Y is
        // subtracted because screen Y grows downward.
        Point At(double turn) { var a = turn * Math.PI * 2; return new Point(center + radius * Math.Sin(a), center - radius * Math.Cos(a)); }
        // The sweep is held below a full turn because an ArcSegment whose end equals its start
        // draws nothing. It is held above zero so a tiny value still shows a dot through the round
        // caps, and an inverted range gives the 0.001 minimum rather than a reversed arc.
        double sweep = Math.Clamp(endTurn - startTurn, 0.001, 0.9995);
        var figure = new PathFigure { StartPoint = At(startTurn), IsClosed = false };
        // IsLargeArc must be set beyond half a turn, or the segment would take the short way round
        // between the same two points.
        figure.Segments.Add(new ArcSegment { Point = At(startTurn + sweep), Size = new Size(radius, radius), SweepDirection = SweepDirection.Clockwise, IsLargeArc = sweep > 0.5 });
        var path = new PathGeometry();
        path.Figures.Add(figure);
        // Round caps on both ends give the arcs soft tips.
        return new Microsoft.UI.Xaml.Shapes.Path { Data = path, Stroke = stroke, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    }

    /// <summary>
    /// Text with a gradient foreground that slides across it. The brush's RelativeTransform works
    /// in units of the text's width, so moving X from -1 to 1 carries the bright middle stop from
    /// off the left edge to off the right edge.
    /// </summary>
    public static TextBlock ShimmerText(string text, double size, Windows.UI.Text.FontWeight weight)
    {
        var shift = new TranslateTransform { X = -1 };
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            FontFamily = Display,
            Foreground = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                RelativeTransform = shift,
                GradientStops =
                {
                    new GradientStop { Color = Rgb(255, 255, 255, 140), Offset = 0.15 },
                    new GradientStop { Color = Microsoft.UI.Colors.White, Offset = 0.5 },
                    new GradientStop { Color = Rgb(255, 255, 255, 140), Offset = 0.85 },
                },
            },
        };
        // The storyboard is created on the first Loaded and reused afterwards, and its Unloaded
        // handler is attached only that once; Begin runs on every Loaded, so the shimmer resumes
        // after the text is reattached.
        Storyboard? shimmer = null;
        block.Loaded += (_, _) =>
        {
            if (shimmer == null)
            {
                // Dependent animation is enabled because a brush transform cannot be animated
                // independently of the UI thread.
                var animation = new DoubleAnimation { From = -1, To = 1, Duration = TimeSpan.FromSeconds(1.8), RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true };
                Storyboard.SetTarget(animation, shift);
                Storyboard.SetTargetProperty(animation, "X");
                shimmer = new Storyboard();
                shimmer.Children.Add(animation);
                block.Unloaded += (_, _) => shimmer.Stop();
            }
            shimmer.Begin();
        };
        return block;
    }

    /// <summary>
    /// Zero or negative byte counts give an empty caption rather than formatted text.
    /// </summary>
    public static TextBlock OrbCaption(long bytes) =>
        Number(bytes <= 0 ? "" : ByteText.Format(bytes), 14, White(0.82), Microsoft.UI.Text.FontWeights.Medium);

    /// <summary>Stretches content within a bounded column.</summary>
    public static UIElement Centered(UIElement content, double maxWidth)
    {
        // Only a FrameworkElement can be capped; any other UIElement goes in unbounded. A
        // stretched element whose MaxWidth is narrower than the wrapper is centred by layout,
        // which is what turns this into a centred column.
        if (content is FrameworkElement element)
        {
            element.MaxWidth = maxWidth;
            element.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        var wrapper = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        wrapper.Children.Add(content);
        return wrapper;
    }

    /// <summary>Modal confirm with a Cancel / confirm button pair.</summary>
    public static Task<bool> Confirm(XamlRoot root, string title, string message, string confirmText, bool destructive = false) =>
        new ModalDialog(root, title, confirmText, destructive ? FlowKind.Destructive : FlowKind.Primary, null).Message(message).ShowAsync();

    // MARK: - Components

    /// <summary>Stroke icon drawn from 24x24 path data, scaled to the given size.</summary>
    public sealed class IconView : Grid
    {
        /// <summary>
        /// The path is parsed once per icon; the Stroke property below reads and writes it
        /// directly.
        /// </summary>
        private readonly Microsoft.UI.Xaml.Shapes.Path _path;

        public IconView(string name, double size, Brush stroke, double weight = 2)
        {
            // Path markup syntax is turned into geometry by loading it through XamlReader. Round
            // joins and caps keep strokes soft at every weight.
            _path = (Microsoft.UI.Xaml.Shapes.Path)XamlReader.Load(
                "<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" StrokeLineJoin=\"Round\" StrokeStartLineCap=\"Round\" StrokeEndLineCap=\"Round\" Data=\""
                + (Icons.TryGetValue(name, out var data) ? data : Icons["sparkles"]) + "\"/>");
            _path.Stroke = stroke;
            _path.StrokeThickness = weight;
            // A fixed 24 x 24 canvas inside a Uniform Viewbox scales the icon to any size while
            // keeping proportions. Stroke weight scales with it, so weight 2 at size 12 draws 1 px
            // lines.
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(_path);
            Children.Add(new Viewbox { Child = canvas, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform });
            Width = size;
            Height = size;
            // Not hit-testable, so pointer input reaches the button or tile that holds the icon.
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Swapping the brush restyles the icon without parsing its path again; Pill uses this on
        /// hover.
        /// </summary>
        public Brush Stroke { get => _path.Stroke; set => _path.Stroke = value; }
    }

    /// <summary>Thin progress bar: filled portion in `tint`.</summary>
    public sealed class FlowProgress : Grid
    {
        private readonly Border _fill;
        private double _value;

        public FlowProgress(Color? tint = null)
        {
            // A 5 px track with a 10% white background; the fill starts 3 px wide and
            // left-aligned, so it grows to the right.
            Height = 5;
            Children.Add(new Border { Background = White(0.1), CornerRadius = new CornerRadius(3) });
            _fill = new Border { Background = Br(tint ?? Ui.Cyan), CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 3 };
            Children.Add(_fill);
            // ActualWidth is 0 until layout, so the fill is recomputed whenever the bar resizes.
            SizeChanged += (_, _) => Apply();
        }

        public double Value
        {
            get => _value;
            // Value is clamped to 0-1 before use, so out-of-range input pins the bar empty or
            // full.
            set { _value = Math.Clamp(value, 0, 1); Apply(); }
        }

        /// <summary>
        /// The fill width is the fraction of the current width with a 3 px floor: on a 200 px bar,
        /// 0.4 gives 80 px and 0 gives 3 px.
        /// </summary>
        private void Apply() => _fill.Width = Math.Max(3, ActualWidth * _value);
    }

    /// <summary>The 18px check box used by <see cref="FlowCheckbox"/> and the file list.</summary>
    public sealed class CheckMark : Grid
    {
        private readonly Border _box;
        private readonly double _size;
        private readonly Color _tint;
        private UIElement? _glyph;

        public CheckMark(double size = 18, Color? tint = null)
        {
            _size = size;
            // The tint defaults to the palette green, and the corner radius scales with size,
            // about 5 px at 18.
            _tint = tint ?? Ui.Green;
            Width = size;
            Height = size;
            _box = new Border { CornerRadius = new CornerRadius(size * 0.28), BorderThickness = new Thickness(1) };
            Children.Add(_box);
            // Starts unchecked.
            Set(CheckState.Off);
        }

        /// <summary>
        /// Rebuilds the glyph on every call: the previous one is removed, the box colours are set,
        /// and a new glyph is added for On or Mixed. Off leaves only the empty box.
        /// </summary>
        public void Set(CheckState state)
        {
            if (_glyph != null) Children.Remove(_glyph);
            _glyph = null;
            _box.Background = state == CheckState.Off ? White(0.05) : Br(_tint);
            _box.BorderBrush = state == CheckState.Off ? White(0.36) : White(0.16);
            // A very dark green glyph colour stands out against the bright tint used for On and
            // Mixed.
            var glyphColor = Br(Rgb(10, 33, 20));
            // On draws a checkmark at 60% of the side. Mixed draws a bar 46% wide and 11% tall
            // with a 1.5 px minimum, about 8.3 by 2 px at size 18.
            if (state == CheckState.On)
                _glyph = Icon("checkmark", _size * 0.6, glyphColor, 3.6);
            else if (state == CheckState.Mixed)
                _glyph = new Border
                {
                    Width = _size * 0.46,
                    Height = Math.Max(1.5, _size * 0.11),
                    CornerRadius = new CornerRadius(2),
                    Background = glyphColor,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            // Centring is applied to whichever glyph was built, so both kinds sit in the middle of
            // the box.
            if (_glyph is FrameworkElement element)
            {
                element.HorizontalAlignment = HorizontalAlignment.Center;
                element.VerticalAlignment = VerticalAlignment.Center;
                Children.Add(element);
            }
        }
    }

    /// <summary>
    /// Clickable sphere with an idle ring, a progress arc or a spinning arc.
    /// Hover/press get a subtle 1.018/0.965 scale.
    /// </summary>
    public sealed class Orb : Grid
    {
        /// <summary>
        /// Raised only by a press and release that both happen while the orb is actionable and
        /// hovered.
        /// </summary>
        public event Action? Clicked;
        /// <summary>
        /// Sizes derive from the 64 px disc: the halo is 64 x 1.36 ≈ 87 px and the frame 12% larger
        /// again, about 97.5 px, leaving room for the rings and the hover scale.
        /// </summary>
        private const double Inner = 64, HaloSize = 64 * 1.36, Frame = HaloSize * 1.12;

        /// <summary>
        /// Cyan for the idle ring's glow and the busy arcs' glow copies, also the last stop of both
        /// ring gradients.
        /// </summary>
        private readonly Color _cyan = Rgb(120, 222, 255);
        private readonly TextBlock _label;
        private readonly Grid _rings;
        private readonly Ellipse _halo;
        private readonly CompositeTransform _scale;
        private OrbPhase _phase = OrbPhase.Idle;
        /// <summary>
        /// Progress value last drawn, 0-1.
        /// </summary>
        private double _value;
        private bool _enabled = true;
        private bool _hovered, _pressed;
        /// <summary>
        /// Assigned only in the Progress phase and cleared on each rebuild.
        /// </summary>
        private Canvas? _progressCanvas;
        /// <summary>Allows clicks while the orb is busy.</summary>
        public bool BusyActionable { get; set; }
        /// <summary>
        /// Busy means any phase other than Idle.
        /// </summary>
        private bool Busy => _phase != OrbPhase.Idle;
        /// <summary>
        /// Clicks are allowed when enabled and either idle or, with BusyActionable set, busy as
        /// well.
        /// </summary>
        private bool Actionable => _enabled && (!Busy || BusyActionable);

        public Orb(string title)
        {
            // Forced left-to-right so the rings are not mirrored in a right-to-left layout and
            // progress still runs clockwise from 12 o'clock.
            FlowDirection = Microsoft.UI.Xaml.FlowDirection.LeftToRight;
            Width = Frame;
            Height = Frame;
            // A transparent background makes the whole square frame hit-testable, not just the
            // drawn circles.
            Background = Br(Color.FromArgb(0, 0, 0, 0));
            // A centred transform on the orb itself, which ApplyScale animates for hover and
            // press.
            _scale = Transform(this);
            _halo = new Ellipse
            {
                Width = HaloSize,
                Height = HaloSize,
                Fill = new RadialGradientBrush
                {
                    Center = new Point(0.5, 0.5),
                    GradientOrigin = new Point(0.5, 0.5),
                    RadiusX = 0.5,
                    RadiusY = 0.5,
                    GradientStops =
                    {
                        new GradientStop { Color = Color.FromArgb(0x4D, 0, 0, 0), Offset = 0.56 },
                        new GradientStop { Color = Color.FromArgb(0x2B, 0, 0, 0), Offset = 0.78 },
                        new GradientStop { Color = Color.FromArgb(0x14, 0, 0, 0), Offset = 1 },
                    },
                },
                Stroke = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Color.FromArgb(18, 255, 255, 255), Offset = 0 },
                        new GradientStop { Color = Color.FromArgb(3, 255, 255, 255), Offset = 1 },
                    },
                },
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Children.Add(_halo);
            _rings = new Grid { Width = Frame, Height = Frame };
            Children.Add(_rings);
            var disc = new Ellipse
            {
                Width = Inner,
                Height = Inner,
                Fill = new RadialGradientBrush
                {
                    Center = new Point(0.38, 0.22),
                    GradientOrigin = new Point(0.38, 0.22),
                    RadiusX = 0.72,
                    RadiusY = 0.72,
                    GradientStops =
                    {
                        new GradientStop { Color = Rgb(145, 128, 186), Offset = 0 },
                        new GradientStop { Color = Rgb(112, 99, 150), Offset = 0.5 },
                        new GradientStop { Color = Rgb(82, 77, 117), Offset = 1 },
                    },
                },
                Stroke = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Color.FromArgb(46, 255, 255, 255), Offset = 0 },
                        new GradientStop { Color = Color.FromArgb(8, 255, 255, 255), Offset = 1 },
                    },
                },
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Children.Add(disc);
            _label = new TextBlock
            {
                Text = title,
                FontSize = 12.48,
                CharacterSpacing = 60,
                Foreground = White(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            Children.Add(_label);
            // Stops the indeterminate spin when the orb leaves the tree; the new canvas's Loaded
            // handler starts it again.
            Unloaded += (_, _) => _spin?.Stop();
            // Draws the rings for the initial Idle phase.
            BuildRings();
            PointerEntered += (_, _) => { _hovered = true; ApplyScale(); };
            // Leaving the orb also cancels a press, so dragging out and releasing outside does not
            // click.
            PointerExited += (_, _) => { _hovered = false; _pressed = false; ApplyScale(); };
            // Presses are ignored while not actionable; capturing the pointer sends the release
            // back to the orb.
            PointerPressed += (_, e) => { if (!Actionable) return; _pressed = true; CapturePointer(e.Pointer); ApplyScale(); };
            PointerReleased += (_, e) =>
            {
                // The press flag is read before being reset; the click also requires the orb to
                // still be actionable and the pointer to still be over it at release.
                bool clicked = _pressed;
                _pressed = false; ReleasePointerCapture(e.Pointer); ApplyScale();
                if (clicked && Actionable && _hovered) Clicked?.Invoke();
            };
            // A cancelled pointer drops the press without a click.
            PointerCanceled += (_, _) => { _pressed = false; ApplyScale(); };
        }

        public string Title { get => _label.Text; set => _label.Text = value; }
        /// <summary>
        /// Disabling dims the orb to 42% and, through Actionable, blocks clicks and the hover and
        /// press scaling.
        /// </summary>
        public bool Enabled { get => _enabled; set { _enabled = value; Opacity = value ? 1 : 0.42; } }

        /// <summary>
        /// Updates the caption on every call but redraws the rings only when needed: always on a
        /// phase change, and in Progress when the value moved enough. With 0.500 drawn, 0.501
        /// changes only the text while 0.503 redraws; in Idle or Indeterminate, value changes never
        /// redraw.
        /// </summary>
        public void Set(string title, OrbPhase phase, double value = 0)
        {
            bool phaseChanged = phase != _phase;
            _phase = phase;
            // The arc is rebuilt only when the value moves more than 0.002 from the value last
            // drawn. This avoids tearing down and recreating the ring paths on every tiny
            // progress tick, while many small steps still add up to a redraw.
            bool arcChanged = Math.Abs(value - _value) > 0.002;
            // A phase change stores the value too, so entering Progress draws the arc at the value
            // passed along with it.
            if (phaseChanged || arcChanged) _value = value;
            _label.Text = title;
            if (phaseChanged) BuildRings();
            else if (phase == OrbPhase.Progress && arcChanged) BuildRings();
        }

        private void ApplyScale()
        {
            // A press shrinks the orb to 96.5% and hover grows it to 101.8%, otherwise it stays at
            // 100%; neither applies unless the orb is actionable.
            var scale = _pressed && Actionable ? 0.965 : (_hovered && Actionable ? 1.018 : 1.0);
            // From is left null so each change animates from the current scale, letting a quick
            // press and release reverse smoothly mid-animation.
            Animate(_scale, "ScaleX", null, scale, 140);
            Animate(_scale, "ScaleY", null, scale, 140);
        }

        Storyboard? _spin;

        private void BuildRings()
        {
            // Each rebuild discards the old spin, ring shapes and progress canvas before drawing
            // the current phase.
            _spin?.Stop(); _spin = null;
            _rings.Children.Clear();
            _progressCanvas = null;
            if (!Busy)
            {
                // Idle: a soft cyan ring under a gradient cyan ring
                double outer = Inner * 1.1, innerW = Math.Max(2.5, Inner * 0.042);
                var innerBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Rgb(135, 232, 255), Offset = 0 },
                        new GradientStop { Color = Rgb(120, 222, 255), Offset = 0.5 },
                        new GradientStop { Color = Rgb(95, 207, 255), Offset = 1 },
                    },
                };
                _rings.Children.Add(new Ellipse { Width = outer, Height = outer, Stroke = Br(_cyan, 0.16), StrokeThickness = innerW + 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                _rings.Children.Add(new Ellipse { Width = outer, Height = outer, Stroke = innerBrush, StrokeThickness = innerW, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            }
            else
            {
                // Busy: determinate arc from 12 o'clock while in progress, else a spinning arc.
                double diameter = Inner * 1.16, width = Math.Max(5, Inner * 0.095);
                var canvas = new Canvas { Width = diameter, Height = diameter, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var arcBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Rgb(199, 201, 255), Offset = 0 },
                        new GradientStop { Color = Rgb(146, 204, 255), Offset = 0.45 },
                        new GradientStop { Color = Rgb(120, 222, 255), Offset = 1 },
                    },
                };
                if (_phase == OrbPhase.Progress)
                {
                    // The arc ends at the value clamped to 0-1 but never below 0.004, so zero
                    // still shows a small cap; a value of 1 reaches ArcPath's just-under-full
                    // limit.
                    double end = Math.Max(0.004, Math.Clamp(_value, 0, 1));
                    canvas.Children.Add(ArcPath(diameter, 0, end, Br(_cyan, 0.2), width + 5));
                    canvas.Children.Add(ArcPath(diameter, 0, end, arcBrush, width));
                    canvas.RenderTransformOrigin = new Point(0.5, 0.5);
                    // The progress canvas gets a zero-angle rotation and stays still; only the
                    // indeterminate branch spins.
                    canvas.RenderTransform = new RotateTransform { Angle = 0 };
                    _progressCanvas = canvas;
                }
                else
                {
                    // A fixed arc from 0.03 to 0.30 of a turn that spins one full turn every 1.15
                    // s.
                    canvas.Children.Add(ArcPath(diameter, 0.03, 0.30, Br(_cyan, 0.2), width + 5));
                    canvas.Children.Add(ArcPath(diameter, 0.03, 0.30, arcBrush, width));
                    var turn = Transform(canvas);
                    turn.Rotation = 0;
                    _spin = new Storyboard();
                    _spin.Children.Add(Spin(turn, "Rotation", 0, 360, 1.15));
                    // The spin starts once the canvas is loaded, including after the orb is
                    // reattached, since Unloaded stopped it.
                    canvas.Loaded += (_, _) => _spin?.Begin();
                }
                _rings.Children.Add(canvas);
            }
        }
    }

    /// <summary>Orb row: leading content | orb | trailing content.</summary>
    public sealed class OrbBarView : Grid
    {
        private readonly Orb _orb;
        public OrbBarView(Orb orb)
        {
            _orb = orb;
            // Equal star columns on both sides keep the orb centred whatever the width of the side
            // content.
            Margin = new Thickness(0, 0, 0, 18);
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // _left and _right are field initialisers, which run before this constructor body even
            // though they are declared below it, so they are ready to add here; _left stays in
            // column 0 by default.
            Children.Add(_left);
            Grid.SetColumn(orb, 1);
            Children.Add(orb);
            Grid.SetColumn(_right, 2);
            Children.Add(_right);
        }

        /// <summary>
        /// The side slots sit outside the tab order, are capped at 168 px and are pushed 18 px away
        /// from the orb, each aligned toward it.
        /// </summary>
        private readonly ContentControl _left = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0), MaxWidth = 168, IsTabStop = false };
        private readonly ContentControl _right = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0), MaxWidth = 168, IsTabStop = false };

        /// <summary>
        /// Replaces both side contents on every call, and a null side clears that slot. Hiding the
        /// orb collapses it, so the Auto middle column shrinks to nothing and the two star columns
        /// share the row.
        /// </summary>
        public void Set(UIElement? leading = null, UIElement? trailing = null, bool showOrb = true)
        {
            _left.Content = leading;
            _right.Content = trailing;
            _orb.Visibility = showOrb ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Full-page content host that fades in new content.</summary>
    public sealed class StageHost : ContentControl
    {
        public StageHost()
        {
            // Stretches itself and its content to fill the page area.
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            IsTabStop = false;
        }

        public void Show(UIElement content, bool fade = true)
        {
            // Replacing Content drops the previous page. The fade applies to the new content only,
            // and FadeIn skips content that has no XamlRoot yet.
            Content = content;
            if (fade) FadeIn(content);
        }
    }

    /// <summary>
    /// Off, On, and the partial Mixed bar drawn by CheckMark.Set.
    /// </summary>
    public enum CheckState { Off, On, Mixed }
    /// <summary>
    /// Picks FlowButton's fill and outline, and the confirm button style in Confirm.
    /// </summary>
    public enum FlowKind { Primary, Secondary, Destructive }
    /// <summary>
    /// Idle is static, Working adds looped motion, and Done adds the pop-in checkmark badge.
    /// </summary>
    public enum IllustrationMode { Idle, Working, Done }
    /// <summary>
    /// Picks Notice's tint and icon.
    /// </summary>
    public enum NoticeKind { Info, Warning, Error }
    /// <summary>
    /// Idle shows the static ring, Progress the arc drawn from Set's value, and Indeterminate a
    /// spinning arc.
    /// </summary>
    public enum OrbPhase { Idle, Progress, Indeterminate }
}
