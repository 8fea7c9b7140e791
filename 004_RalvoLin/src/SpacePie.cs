/*
 * Draws a list of pie slices as a tilted disc with depth and turns pointer input into hover,
 * activation and background-tap events. Each size change rebuilds the whole scene. Metrics fixes
 * the radius, depth and centre, BuildPart builds each slice's top, wall, cut faces, halos and
 * label, and ApplyPart sets their transforms, opacities and tint. Selection and hover are held as
 * two ids, and changing either runs ApplyState, which updates every part and restacks the bodies.
 * Hit testing walks the same paint order from the top down against the polygons kept from layout,
 * so drawing and hit testing share one set of coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace RalvoLin;

// A disc tilted toward the viewer.  Every slice is a sector of an ellipse,
//
//     (cx + r·cosθ, cy + r·0.56·sinθ)        top
//     (cx + r·cosθ, cy + r·0.56·sinθ + h)    bottom
//
// where h is the thickness of the body.  Only the front half (0..π) carries
// a visible wall; the cut faces at a slice's edges are drawn only next to
// the selected slice, where the lift opens a gap.
//
// All parts are children of one canvas, so Canvas.ZIndex decides what is
// drawn in front.  Each slice's body is its own canvas so a hovered or
// selected slice can be brought in front of the others.
internal sealed class SpacePie : Grid
{
    /// <summary>
    /// Vertical squash of every ellipse: the y radius is 0.56 r, and the lift offsets and the floor
    /// use the same factor so they stay in the disc's plane.
    /// </summary>
    private const double Tilt = 0.56;
    /// <summary>
    /// Scale for a hovered slice's faces, body and label; 1.045 swells them by 4.5% about the stage
    /// centre.
    /// </summary>
    private const double Hover = 1.045;
    private readonly List<PieSlice> _slices;
    private readonly Canvas _stage = new Canvas();
    private readonly HitLayer _hit = new()
        { Background = Ui.Br(Color.FromArgb(0, 0, 0, 0)) };
    private readonly List<Part> _parts = new();
    /// <summary>
    /// Ids are compared by string equality with PieSlice.Id; null means nothing is selected or
    /// hovered.
    /// </summary>
    private string _selectedId;
    private string _hoveredId;
    /// <summary>
    /// Set by the first layout that passes the size check, so the entry animation plays once even
    /// though later resizes rebuild the scene.
    /// </summary>
    private bool _entered;
    /// <summary>
    /// Last laid-out size; BuildPart centres every transform on it.
    /// </summary>
    private Size _size;
    private double _radius, _depth;
    private Point _center;

    public event Action<PieSlice> Activated;
    public event Action BackgroundTapped;
    public event Action<string> HoverChanged;

    public SpacePie(IReadOnlyList<PieSlice> slices, string selectedId)
    {
        // Geometry is mathematical, so it is not mirrored for a right-to-left
        // locale the way the rest of the chrome is.
        FlowDirection = FlowDirection.LeftToRight;
        // Copied, so later changes to the caller's list do not reach the parts built from it.
        _slices = slices.ToList();
        _selectedId = selectedId;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Children.Add(_stage);
        // Added after the stage, so the input layer lies over every drawn shape and receives the
        // pointer input itself.
        Children.Add(_hit);
        // Every size change rebuilds the scene from scratch.
        SizeChanged += (_, e) => Layout(e.NewSize);
        _hit.PointerMoved += (_, e) =>
            SetHover(HitTest(e.GetCurrentPoint(_hit).Position)?.Slice.Id);
        _hit.PointerExited += (_, _) => SetHover(null);
        _hit.Tapped += (_, e) =>
        {
            var part = HitTest(e.GetPosition(_hit));
            // A tap on empty space raises BackgroundTapped instead of Activated.
            if (part == null) BackgroundTapped?.Invoke();
            else Activated?.Invoke(part.Slice);
        };
    }

    public string SelectedId
    {
        get => _selectedId;
        set
        {
            // Setting the same id again does nothing, so no animation restarts.
            if (_selectedId == value) return;
            _selectedId = value;
            ApplyState(animate: true);
        }
    }

    public string HoveredId
    {
        get => _hoveredId;
        // Changes made from outside do not raise HoverChanged, so that event reports only
        // pointer-driven hover.
        set => SetHover(value, notify: false);
    }

    private void SetHover(string id, bool notify = true)
    {
        // The early return keeps repeated PointerMoved events over the same slice from re-running
        // ApplyState.
        if (_hoveredId == id) return;
        _hoveredId = id;
        _hit.Cursor(id != null);
        ApplyState(animate: true);
        if (notify) HoverChanged?.Invoke(id);
    }

    private void Metrics(Size size)
    {
        // The radius is the smaller of a width-based and a height-based fit, never below 30. For a
        // 400×300 area: (200−12)/1.11 ≈ 169.4 and (300−24)/1.4642 ≈ 188.5, so r ≈ 169.4, depth ≈
        // 28.8, and the centre is at (200, ≈139.9), raised by 0.35 of the depth.
        var radius = Math.Max(30, Math.Min((size.Width / 2 - 12) / 1.11, (size.Height - 24) / 1.4642));
        _radius = radius;
        _depth = radius * 0.17;
        _center = new Point(size.Width / 2, size.Height / 2 - _depth * 0.35);
    }

    /// <summary>
    /// Point on the tilted rim at an angle in radians, with y growing downward so 0..π is the front
    /// half; scale pulls it toward the centre, and dy = depth gives the matching point on the
    /// bottom rim.
    /// </summary>
    private Point At(double angle, double dy = 0, double scale = 1) => new(
        _center.X + _radius * scale * Math.Cos(angle),
        _center.Y + _radius * scale * Tilt * Math.Sin(angle) + dy);

    private const double Step = Math.PI / 120;

    /// <summary>
    /// Samples the rim from a to b in either direction, in steps of at most π/120, including both
    /// ends. A quarter turn gives about 60 segments, and a zero-length arc still yields two equal
    /// points because n is at least 1.
    /// </summary>
    private List<Point> Arc(double a, double b, double dy = 0)
    {
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(b - a) / Step));
        var points = new List<Point>(n + 1);
        for (int i = 0; i <= n; i++)
            points.Add(At(a + (b - a) * i / n, dy));
        return points;
    }

    // The part of the rim the wall sweeps, clamped to the front half.
    private Point[] WallPoly(PieSlice slice)
    {
        var a = Math.Max(slice.Start, 0);
        var b = Math.Min(slice.End, Math.PI);
        // A slice lying wholly in the back half has no wall; the null makes the shadows, drawing
        // and hit test skip the wall.
        if (b - a <= 0.0001) return null;
        // The top edge runs forward and the bottom edge runs back, so the two arcs form one closed
        // outline.
        var poly = Arc(a, b);
        poly.AddRange(Arc(b, a, _depth));
        return poly.ToArray();
    }

    /// <summary>
    /// Cut face of the body at one edge angle: the centre, the rim top, the rim bottom, and the
    /// centre dropped by the depth.
    /// </summary>
    private Point[] FacePoly(double angle) => new[]
    {
        _center, At(angle), At(angle, _depth), new Point(_center.X, _center.Y + _depth),
    };

    // A selected slice moves outward along its middle angle.
    private Point LiftOffset(PieSlice slice)
    {
        // A full disc never moves; other slices move 0.11 r. For example, r ≈ 169.4 and a middle
        // angle of π/2 give (0, ≈10.4), straight down toward the viewer.
        double lift = slice.IsFull ? 0 : _radius * 0.11;
        return new Point(lift * Math.Cos(slice.Mid), lift * Tilt * Math.Sin(slice.Mid));
    }

    /// <summary>
    /// Slices over half the disc put their label at half the radius and others at 0.64 of it, on
    /// the slice's middle angle.
    /// </summary>
    private Point LabelPoint(PieSlice slice) => slice.IsFull
        ? _center
        : At(slice.Mid, scale: slice.Fraction > 0.5 ? 0.5 : 0.64);

    /// <summary>
    /// Closed straight-line polygon through the points; at least one point is required because
    /// points[0] is read.
    /// </summary>
    private static Geometry Poly(IReadOnlyList<Point> points)
    {
        var figure = new PathFigure
            { StartPoint = points[0], IsClosed = true, IsFilled = true };
        var lines = new PolyLineSegment();
        for (int i = 1; i < points.Count; i++) lines.Points.Add(points[i]);
        figure.Segments.Add(lines);
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private Geometry TopGeometry(Part part, double dy = 0)
    {
        // Shifting by dy makes shifted copies of the points and leaves part.Top unchanged.
        if (!part.Slice.IsFull)
            return Poly(dy == 0 ? part.Top : part.Top.Select(p => new Point(p.X, p.Y + dy)).ToArray());
        // A full slice has no top polygon, so it is drawn as the whole tilted ellipse.
        return new EllipseGeometry
        {
            Center = new Point(_center.X, _center.Y + dy),
            RadiusX = _radius,
            RadiusY = _radius * Tilt,
        };
    }

    private static Rect Bounds(IReadOnlyList<Point> points)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in points)
        {
            x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
        }
        // Width and height are held at 1 or more because the gradient code divides by them.
        return new Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    private void Layout(Size size)
    {
        // Below 40 pixels either way nothing is rebuilt, and the previous scene stays.
        if (size.Width < 40 || size.Height < 40) return;
        _size = size;
        Metrics(size);
        // Every child and part is discarded; BuildPart recreates them with the new metrics.
        _stage.Children.Clear();
        _parts.Clear();
        _stage.Width = size.Width;
        _stage.Height = size.Height;

        // Contact shadow sits beneath everything.
        var floor = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = _radius * 2.3, Height = _radius * Tilt * 2.2, IsHitTestVisible = false,
        };
        floor.Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = Color.FromArgb(0x61, 0, 0, 0), Offset = 0 },
                new GradientStop { Color = Color.FromArgb(0x2E, 0, 0, 0), Offset = 0.55 },
                new GradientStop { Color = Color.FromArgb(0, 0, 0, 0), Offset = 1 },
            },
        };
        // The ellipse is 2.3 r wide and 2.2·0.56 r high, so these offsets put its centre at x =
        // cx, y = cy + depth + 0.06 r, just below the bottom face.
        Canvas.SetLeft(floor, _center.X - _radius * 1.15);
        Canvas.SetTop(floor, _center.Y + _depth + _radius * 0.06 - _radius * Tilt * 1.1);
        Canvas.SetZIndex(floor, 0);
        _stage.Children.Add(floor);

        // Index records the slice's position in input order, which ApplyPart uses to find the
        // selected slice's neighbours.
        for (int i = 0; i < _slices.Count; i++)
        {
            var part = new Part { Slice = _slices[i], Index = i };
            BuildPart(part);
            _parts.Add(part);
        }
        // New parts take the current selection and hover without animation, then the bodies are
        // stacked.
        foreach (var part in _parts) ApplyPart(part, animate: false);
        Reorder();

        if (!_entered)
        {
            _entered = true;
            var transform = new CompositeTransform
                { CenterX = size.Width / 2, CenterY = size.Height / 2 };
            _stage.RenderTransform = transform;
            _stage.Opacity = 0;
            Ui.Animate(_stage, "Opacity", 0, 1, 260);
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 };
            Ui.Animate(transform, "ScaleX", 0.9, 1, 460, ease, true);
            Ui.Animate(transform, "ScaleY", 0.9, 1, 460, ease, true);
            Ui.Animate(transform, "TranslateY", 8, 0, 460, ease, true);
        }
    }

    private void BuildPart(Part part)
    {
        var slice = part.Slice;
        var colour = slice.Color;
        // The top polygon is a fan from the centre through the rim arc; a full slice keeps Top
        // null and uses an ellipse instead.
        part.Top = slice.IsFull ? null : new[] { _center }.Concat(Arc(slice.Start, slice.End)).ToArray();
        part.Wall = WallPoly(slice);
        if (!slice.IsFull)
        {
            // A start face is built only when the start edge lies left of the centre, and an end
            // face only when the end edge lies right of it; a face that is not built stays null
            // and is never shown or hit.
            if (Math.Cos(slice.Start) < 0) part.Start = FacePoly(slice.Start);
            if (Math.Cos(slice.End) > 0) part.End = FacePoly(slice.End);
        }

        foreach (var transform in new[] { part.FacesT, part.BodyT, part.LabelT })
        { transform.CenterX = _size.Width / 2; transform.CenterY = _size.Height / 2; }

        part.Faces.Width = _size.Width; part.Faces.Height = _size.Height;
        part.Faces.IsHitTestVisible = false;
        part.Faces.RenderTransform = part.FacesT;
        // Each pane starts collapsed; ApplyPart shows it only around the selected slice.
        foreach (var (pane, outline) in new[] { (part.StartFace, part.Start), (part.EndFace, part.End) })
        {
            pane.Visibility = Visibility.Collapsed;
            if (outline == null) continue;
            pane.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                { Data = Poly(outline), Fill = Ui.Br(colour) });
            // The same outline again in translucent black gives a darker shade of the slice
            // colour.
            pane.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                { Data = Poly(outline), Fill = Ui.Black(0.42) });
            part.Faces.Children.Add(pane);
        }
        Canvas.SetZIndex(part.Faces, 2);
        _stage.Children.Add(part.Faces);

        if (!slice.IsFull)
        {
            part.LiftShadow = new Microsoft.UI.Xaml.Shapes.Path
                { Data = TopGeometry(part, _depth), Fill = Ui.Black(0.35), Opacity = 0, IsHitTestVisible = false };
            Canvas.SetZIndex(part.LiftShadow, 1);
            _stage.Children.Add(part.LiftShadow);
        }

        part.Body.Width = _size.Width; part.Body.Height = _size.Height;
        part.Body.IsHitTestVisible = false;
        part.Body.RenderTransform = part.BodyT;

        // Glow, in the slice colour, shows on hover and Shadow, in black, on lift; both are added
        // first so the wall and top draw over them.
        AddShadow(part, part.Glow, colour, 0.26, 0.11, 0.14, 12);
        AddShadow(part, part.Shadow, Color.FromArgb(255, 0, 0, 0), 0.3, 0.1, 0.12, 10);
        part.Body.Children.Add(part.Glow);
        part.Body.Children.Add(part.Shadow);

        var top = TopGeometry(part);
        // Box of the top face, used to turn the highlight's position in disc space into the 0..1
        // units of its brush.
        var bounds = slice.IsFull
            ? new Rect(_center.X - _radius, _center.Y - _radius * Tilt, _radius * 2, _radius * Tilt * 2)
            : Bounds(part.Top);
        var wall = part.Wall;
        if (wall != null)
        {
            // The wall darkens from the left edge of the disc to the right.
            var scope = Bounds(wall);
            part.Body.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                { Data = Poly(wall), Fill = Ui.Br(colour) });
            part.Body.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = Poly(wall),
                Stroke = Ui.Black(0.18), StrokeThickness = 0.6,
                Fill = new LinearGradientBrush
                {
                    StartPoint = new Point((_center.X - _radius - scope.X) / scope.Width, 0.5),
                    EndPoint = new Point((_center.X + _radius - scope.X) / scope.Width, 0.5),
                    GradientStops =
                    {
                        new GradientStop { Color = Color.FromArgb(0x29, 0, 0, 0), Offset = 0 },
                        new GradientStop { Color = Color.FromArgb(0x47, 0, 0, 0), Offset = 0.55 },
                        new GradientStop { Color = Color.FromArgb(0x85, 0, 0, 0), Offset = 1 },
                    },
                },
            });
        }

        // Top face, then a soft highlight over the same shape.
        part.Body.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            { Data = top, Fill = Ui.Br(colour) });
        // The highlight is centred at (cx − 0.45 r, cy − 0.75·0.56 r), up and to the left of the
        // centre, with radius 1.7 r, all given as fractions of the top's box.
        var blob = TopGeometry(part);
        part.Body.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = blob,
            Fill = new RadialGradientBrush
            {
                Center = new Point((_center.X - _radius * 0.45 - bounds.X) / bounds.Width,
                    (_center.Y - _radius * Tilt * 0.75 - bounds.Y) / bounds.Height),
                GradientOrigin = new Point((_center.X - _radius * 0.45 - bounds.X) / bounds.Width,
                    (_center.Y - _radius * Tilt * 0.75 - bounds.Y) / bounds.Height),
                RadiusX = _radius * 1.7 / bounds.Width, RadiusY = _radius * 1.7 / bounds.Height,
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(0x57, 0xFF, 0xFF, 0xFF), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF), Offset = 0.5 },
                    new GradientStop { Color = Color.FromArgb(0x29, 0, 0, 0), Offset = 1 },
                },
            },
        });
        // An overlay on the top face; ApplyPart changes its fill and stroke for hover and
        // selection.
        part.Tint = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = TopGeometry(part),
            Fill = Ui.White(0), Stroke = Ui.White(0.24), StrokeThickness = 0.8,
            StrokeLineJoin = PenLineJoin.Round,
        };
        part.Body.Children.Add(part.Tint);

        // A placeholder z-index; Reorder replaces it with 10 plus the paint rank.
        Canvas.SetZIndex(part.Body, 10);
        _stage.Children.Add(part.Body);
        // Slices under 3% get no label; BuildLabel drops the title below 7%.
        if (slice.Fraction >= 0.03)
        {
            part.Label = BuildLabel(slice);
            part.Label.IsHitTestVisible = false;
            part.Label.RenderTransform = part.LabelT;
            var anchor = LabelPoint(slice);
            // Measured at unlimited size so its natural size can centre it on the anchor.
            part.Label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(part.Label, anchor.X - part.Label.DesiredSize.Width / 2);
            Canvas.SetTop(part.Label, anchor.Y - part.Label.DesiredSize.Height / 2);
            // Z-index 100 puts labels above the bodies, which Reorder numbers upward from 10.
            Canvas.SetZIndex(part.Label, 100);
            _stage.Children.Add(part.Label);
        }
    }

    private void AddShadow(Part part, Canvas host, Color color,
        double fill, double wide, double narrow, double offset)
    {
        // The top and the wall merged into one shape by the Nonzero rule; each path gets its own
        // new group.
        GeometryGroup Silhouette()
        {
            var g = new GeometryGroup { FillRule = FillRule.Nonzero };
            g.Children.Add(TopGeometry(part));
            if (part.Wall != null) g.Children.Add(Poly(part.Wall));
            return g;
        }
        // Hidden until ApplyPart fades it in; the top offset shifts the halo downward.
        host.Opacity = 0;
        host.IsHitTestVisible = false;
        Canvas.SetTop(host, offset);
        // A wide faint stroke under a narrower, stronger stroke with a fill gives a soft-edged
        // halo.
        host.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Silhouette(), Stroke = Ui.Br(color, wide),
            StrokeThickness = 18, StrokeLineJoin = PenLineJoin.Round,
        });
        host.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Silhouette(), Stroke = Ui.Br(color, narrow),
            StrokeThickness = 9, StrokeLineJoin = PenLineJoin.Round,
            Fill = Ui.Br(color, fill),
        });
    }

    private FrameworkElement BuildLabel(PieSlice slice)
    {
        // Font size is 0.065 r clamped to 10–13; r ≈ 169.4 gives about 11.
        var size = Math.Max(10, Math.Min(13, _radius * 0.065));

        StackPanel Content(bool shadow)
        {
            // A dark copy one pixel below the white text reads as its shadow.
            var colour = shadow ? Ui.Black(0.5) : Ui.White(1);
            var panel = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center };
            if (slice.Fraction >= 0.07)
            {
                // Arc length at the label radius of 0.64 r. For r ≈ 169.4 and a π/4 slice this is
                // about 85, which lies between the 54 floor and the 0.9 r ≈ 152 cap, so the title
                // trims at about 85 pixels.
                var span = _radius * 0.64 * (slice.End - slice.Start);
                panel.Children.Add(new TextBlock
                {
                    Text = slice.Title, FontSize = size,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = colour, TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = Math.Min(_radius * 0.9, Math.Max(54, span)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = Math.Round(slice.Fraction * 100) + "%",
                FontSize = size,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontFamily = Ui.Display, Foreground = colour,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return panel;
        }

        var label = new Grid();
        var silhouette = Content(true);
        // Shifted one pixel down and added first, so the white copy draws over it.
        silhouette.Margin = new Thickness(0, 1, 0, 0);
        label.Children.Add(silhouette);
        label.Children.Add(Content(false));
        return label;
    }

    // A part lifts when selected and swells marginally when hovered.
    private void ApplyState(bool animate)
    {
        foreach (var part in _parts) ApplyPart(part, animate);
        Reorder();
    }

    // Paint order of the bodies: hovered above selected above the rest, and
    // within each group a slice nearer the front (larger sin of its middle
    // angle) is drawn later.
    private int Emphasis(Part part) =>
        part.Slice.Id == _hoveredId ? 2 : part.Slice.Id == _selectedId ? 1 : 0;

    /// <summary>
    /// OrderBy is stable, so parts with equal emphasis and equal sine keep their input order.
    /// </summary>
    private List<Part> PaintOrder() => _parts
        .OrderBy(Emphasis)
        .ThenBy(part => Math.Sin(part.Slice.Mid))
        .ToList();

    private void Reorder()
    {
        var ordered = PaintOrder();
        // Only bodies are restacked; faces, lift shadows and labels keep the fixed layers set in
        // BuildPart.
        for (int i = 0; i < ordered.Count; i++)
            Canvas.SetZIndex(ordered[i].Body, 10 + i);
    }

    private void ApplyPart(Part part, bool animate)
    {
        var slice = part.Slice;
        bool lifted = slice.Id == _selectedId;
        bool hovered = slice.Id == _hoveredId;
        // A slice that is not selected returns to a zero offset.
        var offset = lifted ? LiftOffset(slice) : new Point();
        double target = hovered ? Hover : 1;
        if (animate)
        {
            // Comparing with the stored flags starts animations only for the parts whose lift or
            // hover state changed.
            if (lifted != part.Lifted)
            {
                var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.55 };
                foreach (var transform in new[] { part.FacesT, part.BodyT, part.LabelT })
                {
                    Ui.Animate(transform, "TranslateX", null, offset.X, 340, ease, true);
                    Ui.Animate(transform, "TranslateY", null, offset.Y, 340, ease, true);
                }
                if (part.LiftShadow != null)
                    Ui.Animate(part.LiftShadow, "Opacity", null, lifted ? 1 : 0, 220);
            }
            if (hovered != part.Hovered)
            {
                var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 };
                foreach (var transform in new[] { part.FacesT, part.BodyT, part.LabelT })
                {
                    Ui.Animate(transform, "ScaleX", null, target, 260, ease, true);
                    Ui.Animate(transform, "ScaleY", null, target, 260, ease, true);
                }
            }
            if (hovered != part.Hovered || lifted != part.Lifted)
            {
                Ui.Animate(part.Glow, "Opacity", null, hovered ? 1 : 0, 200);
                // The shadow shows only on a lifted slice that is not hovered; hovering swaps it
                // for the glow.
                Ui.Animate(part.Shadow, "Opacity", null, lifted && !hovered ? 1 : 0, 200);
            }
        }
        else
        {
            // Without animation every value is set directly, as after a fresh layout.
            foreach (var transform in new[] { part.FacesT, part.BodyT, part.LabelT })
            {
                transform.TranslateX = offset.X;
                transform.TranslateY = offset.Y;
                transform.ScaleX = transform.ScaleY = target;
            }
            if (part.LiftShadow != null) part.LiftShadow.Opacity = lifted ? 1 : 0;
            part.Glow.Opacity = hovered ? 1 : 0;
            part.Shadow.Opacity = lifted && !hovered ? 1 : 0;
        }
        // Recorded after the comparisons above, so the next call reacts only to later changes.
        part.Lifted = lifted;
        part.Hovered = hovered;
        // Tint changes apply at once, even when the rest animates.
        part.Tint.Fill = Ui.White(hovered ? 0.14 : 0);
        part.Tint.Stroke = Ui.White(hovered || lifted ? 0.9 : 0.24);
        part.Tint.StrokeThickness = hovered ? 1.8 : lifted ? 1.6 : 0.8;

        // Face visibility depends on the selected slice's index, so its neighbours in list order
        // open their faces too.
        int selected = _parts.FindIndex(item => item.Slice.Id == _selectedId);
        int count = _parts.Count;
        if (count > 1 && selected >= 0)
        {
            bool among = part.Index == selected;
            // The start face shows on the selected slice and on the slice after it, and the end
            // face on the selected slice and the one before it, wrapping around. With five slices
            // and slice 0 selected, slice 1 shows its start face and slice 4 its end face.
            part.StartFace.Visibility = among ||
                (part.Index + count - 1) % count == selected ? Visibility.Visible : Visibility.Collapsed;
            part.EndFace.Visibility = among ||
                (part.Index + 1) % count == selected ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // With a single slice, or no selection, no cut faces are shown.
            part.StartFace.Visibility = Visibility.Collapsed;
            part.EndFace.Visibility = Visibility.Collapsed;
        }
    }

    // Topmost first, and a lifted slice tests at its lifted position.
    private Part HitTest(Point location)
    {
        var ordered = PaintOrder();
        // Walks from the last-painted body backward so the body on top wins.
        for (int i = ordered.Count - 1; i >= 0; i--)
        {
            var part = ordered[i];
            // The pointer is shifted back by the lift, so a lifted slice is tested against its
            // unmoved polygons.
            var offset = part.Slice.Id == _selectedId ? LiftOffset(part.Slice) : new Point();
            var point = new Point(location.X - offset.X, location.Y - offset.Y);
            if (Contains(part, point)) return part;
        }
        return null;
    }

    private bool Contains(Part part, Point point)
    {
        if (part.Slice.IsFull)
        {
            // Normalised to the unit circle: the point is inside when (dx/r)² + (dy/0.56 r)² ≤ 1.
            var rx = (point.X - _center.X) / _radius;
            var rz = (point.Y - _center.Y) / (_radius * Tilt);
            if (rx * rx + rz * rz <= 1) return true;
        }
        else if (part.Top != null && Inside(part.Top, point))
            return true;
        if (part.Wall != null && Inside(part.Wall, point)) return true;
        // Cut faces count only while visible, matching what is drawn.
        if (part.StartFace.Visibility == Visibility.Visible &&
            part.Start != null && Inside(part.Start, point)) return true;
        return part.EndFace.Visibility == Visibility.Visible &&
            part.End != null && Inside(part.End, point);
    }

    // Ray-cast in the same coordinates the polygons were built in.
    private static bool Inside(Point[] polygon, Point point)
    {
        bool inside = false;
        // Even-odd rule: the result flips for each edge that a ray running right from the point
        // crosses; j trails i, so the closing edge from the last point to the first is included.
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var a = polygon[i]; var b = polygon[j];
            // The first test requires the edge to straddle the point's y, so b.Y − a.Y is never
            // zero in the division.
            if (a.Y > point.Y != b.Y > point.Y &&
                point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    // Transparent input layer on top.  A panel only receives pointer input
    // where its background is non-null, so it is given a transparent brush.
    private sealed class HitLayer : Grid
    {
        /// <summary>
        /// ProtectedCursor is protected on UIElement, so this subclass exposes it; a true argument
        /// shows the hand cursor over a slice.
        /// </summary>
        public void Cursor(bool link) => ProtectedCursor =
            InputSystemCursor.Create(link ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
    }

    private sealed class Part
    {
        public required PieSlice Slice;
        public int Index;
        public readonly Canvas Faces = new Canvas();
        public readonly Canvas Body = new Canvas();
        public readonly CompositeTransform FacesT = new CompositeTransform();
        public readonly CompositeTransform BodyT = new CompositeTransform();
        public readonly CompositeTransform LabelT = new CompositeTransform();
        /// <summary>
        /// Glow and Shadow are halo canvases inside Body; StartFace and EndFace are panes inside
        /// Faces.
        /// </summary>
        public Canvas StartFace = new Canvas(), EndFace = new Canvas(),
            Glow = new Canvas(), Shadow = new Canvas();
        public FrameworkElement Label;
        public Microsoft.UI.Xaml.Shapes.Path Tint, LiftShadow;
        /// <summary>
        /// Polygons in stage coordinates, kept for hit testing. Top is null for a full disc, Wall
        /// is null when the slice has no front part, and Start and End are null when no face was
        /// built.
        /// </summary>
        public Point[] Top, Wall, Start, End;
        /// <summary>
        /// The state last applied, which ApplyPart compares against to decide what to animate.
        /// </summary>
        public bool Lifted, Hovered;
    }
}
