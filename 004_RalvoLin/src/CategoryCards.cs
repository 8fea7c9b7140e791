using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace RalvoLin;

/// <summary>How much room a category card takes on an overview.</summary>
internal enum CardStyle { Hero, Wide, Tile }

/// <summary>The cards an overview page opens its categories from, and the titles above them.</summary>
internal static class CategoryCards
{
    /// <summary>
    /// A gradient card: the category tile, title and subtitle, faint accent glyphs and an arrow.
    /// A hero card stacks them with a large tile; a wide card puts the tile beside the text; a
    /// tile keeps to the essentials.
    /// </summary>
    public static FrameworkElement Create(string icon, string title, string subtitle, Color from, Color to,
        CardStyle style, string[] accents, Action open)
    {
        var hero = style == CardStyle.Hero;
        var content = new Grid();
        var text = new StackPanel { Spacing = 4, VerticalAlignment = hero ? VerticalAlignment.Bottom : VerticalAlignment.Center };
        var heading = Ui.Text(title, hero ? 22 : 16, 1, FontWeights.Bold);
        heading.FontFamily = Ui.Display;
        text.Children.Add(heading);
        var detail = Ui.Text(subtitle, hero ? 13.5 : 12, 0.78, wrap: true);
        detail.MaxLines = style == CardStyle.Tile ? 2 : 3;
        text.Children.Add(detail);

        var tile = Ui.CategoryTile(icon, Ui.Shade(from, 1.1), Ui.Shade(to, 0.9), hero ? 58 : 42);
        tile.HorizontalAlignment = HorizontalAlignment.Left;
        tile.VerticalAlignment = hero || style == CardStyle.Tile ? VerticalAlignment.Top : VerticalAlignment.Center;
        if (style == CardStyle.Wide)
        {
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnSpacing = 16;
            Grid.SetColumn(text, 1);
        }
        else
        {
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            content.RowSpacing = 10;
            Grid.SetRow(text, 1);
            if (style == CardStyle.Tile) text.VerticalAlignment = VerticalAlignment.Bottom;
        }
        content.Children.Add(tile);
        content.Children.Add(text);

        // The accents sit faint in the top right corner, largest first.
        var marks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        foreach (var accent in accents)
            marks.Children.Add(Ui.Icon(accent, marks.Children.Count == 0 ? 30 : 22, Ui.White(0.22), 1.6));
        var arrow = Ui.Icon("arrow.right", 14, Ui.White(0.7), 2.2);
        arrow.HorizontalAlignment = HorizontalAlignment.Right;
        arrow.VerticalAlignment = VerticalAlignment.Bottom;
        var layers = new Grid();
        layers.Children.Add(marks);
        layers.Children.Add(content);
        layers.Children.Add(arrow);

        var card = Ui.PlainButton(layers, new CornerRadius(18), Ui.Gradient(Ui.Alpha(from, 0.34), Ui.Alpha(to, 0.2)),
            Ui.White(0.14), new Thickness(hero ? 24 : 18));
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        card.VerticalAlignment = VerticalAlignment.Stretch;
        card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        card.VerticalContentAlignment = VerticalAlignment.Stretch;
        var transform = Ui.Transform(card);
        card.PointerEntered += (_, _) =>
        {
            card.Background = Ui.Gradient(Ui.Alpha(from, 0.46), Ui.Alpha(to, 0.3));
            Ui.Animate(transform, "TranslateY", null, -2, 180);
        };
        card.PointerExited += (_, _) =>
        {
            card.Background = Ui.Gradient(Ui.Alpha(from, 0.34), Ui.Alpha(to, 0.2));
            Ui.Animate(transform, "TranslateY", null, 0, 180);
        };
        card.Click += (_, _) => open();
        return card;
    }

    /// <summary>A section heading with its one-line explanation.</summary>
    public static FrameworkElement SectionTitle(string title, string subtitle)
    {
        var stack = new StackPanel { Spacing = 3, Padding = new Thickness(0, 6, 0, 12) };
        stack.Children.Add(Ui.Text(title, 15, 0.96, FontWeights.SemiBold));
        stack.Children.Add(Ui.Text(subtitle, 12, 0.56, wrap: true));
        return stack;
    }
}
