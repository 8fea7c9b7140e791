/*
 * Draws a spinning partial ring from one dashed ellipse stroke. A storyboard rotates it about its
 * center from when the control is loaded until it is unloaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace RalvoLin;

/// <summary>进行中指示：细圆弧持续旋转，随可见性启停动画。</summary>
internal sealed class Spinner : Grid
{
    public Spinner(double size = 12, Brush? brush = null, double thickness = 1.5)
    {
        Width = size;
        Height = size;
        // The stroke lies inside the ellipse bounds, so its centre line has diameter size minus
        // thickness; the default 12 and 1.5 give about 32.99.
        var circumference = Math.PI * (size - thickness);
        // Dash lengths are in stroke-thickness units, hence the division. The gap is a full
        // circumference, so only one arc shows, about 0.72 of the ring (near 260 degrees).
        var arc = new Ellipse
        {
            Width = size,
            Height = size,
            Stroke = brush ?? Ui.White(0.9),
            StrokeThickness = thickness,
            StrokeDashCap = PenLineCap.Round,
            // 约 260 度弧段，旋转中心为容器中心。
            StrokeDashArray = new DoubleCollection { circumference * 0.72 / thickness, circumference / thickness }
        };
        var rotation = Ui.Transform(arc, 0.5, 0.5);
        Children.Add(arc);
        var board = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        board.Children.Add(Ui.Spin(rotation, "Rotation", 0, 360, 0.9));
        Loaded += (_, _) => board.Begin();
        Unloaded += (_, _) => board.Stop();
    }
}
