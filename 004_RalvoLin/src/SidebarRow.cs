/*
 * Builds a sidebar entry as a Grid that layers a rounded plate, a thin accent bar and a horizontal
 * row holding a glyph and, unless collapsed, a text label. The selected and collapsed flags are
 * fixed at construction and shape both the initial look and every later hover update. Pointer
 * enter and exit both run one animation routine, which restyles the plate, glyph and label, slides
 * the row, scales and tilts the glyph and fades the bar. A tap raises Invoked, and each hover
 * change raises HoverChanged before anything is restyled.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace RalvoLin;

/// <summary>A sidebar entry: stroke glyph in a rounded plate, label, and a
/// left accent bar while the pointer is over the entry.</summary>
internal sealed class SidebarRow : Grid
{
    private readonly Border _plate;
    private readonly Border _bar;
    private readonly Ui.IconView _icon;
    /// <summary>
    /// Null when the row is collapsed, since no label is created then.
    /// </summary>
    private readonly TextBlock? _label;
    private readonly CompositeTransform _iconTransform;
    private readonly TranslateTransform _shift = new();
    /// <summary>
    /// Animate reads this so a selected row keeps its 0.17 plate value whatever the hover state.
    /// </summary>
    private readonly bool _selected;
    /// <summary>
    /// A collapsed row has no label and never slides sideways on hover.
    /// </summary>
    private readonly bool _collapsed;

    public event Action? Invoked;
    public event Action<bool>? HoverChanged;

    /// <summary>
    /// Selected or hovered rows use the title colour; all others use White at 0.80.
    /// </summary>
    private static SolidColorBrush Foreground(bool strong)
        => strong ? Ui.Br(Ui.Title) : Ui.White(0.80);

    public SidebarRow(string icon, string title, bool selected, bool collapsed)
    {
        _selected = selected;
        _collapsed = collapsed;
        Height = 44;

        // A transparent background makes the whole entry the hit target,
        // not just the glyph's own bounds.
        RenderTransform = _shift;
        Background = Ui.Br(Color.FromArgb(0, 0, 0, 0));

        _plate = new Border
        {
            CornerRadius = new(9),
            Background = Ui.Black(selected ? 0.17 : 0),
        };
        Children.Add(_plate);

        // The bar starts at opacity 0 and only Animate reveals it.
        _bar = new Border
        {
            Width = 2,
            CornerRadius = new(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 8, 0, 8),
            Background = Ui.White(0.22),
            Opacity = 0,
        };
        Children.Add(_bar);

        // Collapsed rows centre the glyph with no margin or spacing; expanded rows start 14 in and
        // leave 14 before the label.
        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = collapsed ? 0 : 14,
            HorizontalAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = collapsed ? new(0) : new(14, 0, 14, 0),
        };

        // The glyph is centred on its own box, so rotating in place spins
        // about the icon with no translation of anywhere on screen.
        _icon = Ui.Icon(icon, 19, Foreground(selected));
        Grid glyph = new() { Width = 22, Height = 22 };
        glyph.Children.Add(_icon);
        // The returned transform is kept so Animate can scale and rotate this 22x22 box.
        _iconTransform = Ui.Transform(glyph);
        content.Children.Add(glyph);

        if (!collapsed)
        {
            _label = new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = Foreground(selected),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            content.Children.Add(_label);
        }

        Children.Add(content);

        PointerEntered += (_, _) => Animate(true);
        PointerExited += (_, _) => Animate(false);
        Tapped += (_, _) => Invoked?.Invoke();
    }

    private void Animate(bool over)
    {
        HoverChanged?.Invoke(over);

        // Value is 0.17 for a selected row, else 0.08 while hovered and 0 otherwise; an unselected
        // row being entered gets 0.08.
        _plate.Background = Ui.Black(_selected ? 0.17 : over ? 0.08 : 0);

        bool strong = _selected || over;
        _icon.Stroke = Foreground(strong);
        if (_label is not null)
        {
            _label.Foreground = Foreground(strong);
        }

        // A back ease gives the hover motion a slight overshoot.
        BackEase ease = new() { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };

        // Only expanded rows slide, by 3 on hover; a collapsed row being entered still targets X =
        // 0. The glyph changes share the 280 duration and back ease, while the bar fades over 200
        // with no ease.
        Ui.Animate(_shift, "X", null, (over && !_collapsed) ? 3 : 0, 280, ease, true);
        Ui.Animate(_iconTransform, "ScaleX", null, over ? 1.12 : 1, 280, ease);
        Ui.Animate(_iconTransform, "ScaleY", null, over ? 1.12 : 1, 280, ease);
        Ui.Animate(_iconTransform, "Rotation", null, over ? -3 : 0, 280, ease);
        Ui.Animate(_bar, "Opacity", null, over ? 1 : 0, 200);
    }
}
