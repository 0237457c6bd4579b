/*
 * Draws the tracker's gauges by hand in OnRender with WPF geometry, no charting library. GaugeInk
 * hands out brushes from the application resources and a gold glow, and all four elements draw
 * with them. RouteArc moves a plane along a quadratic Bézier, GradeRing and ArcGauge stroke arcs
 * to a fraction clamped to 0 to 1, and CompassGauge turns a needle to a heading. RouteArc,
 * CompassGauge and ArcGauge register AffectsRender properties, so a new value redraws them.
 * GradeRing's values are init-only and set once.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TorviRa;

/// <summary>
/// The brushes and the gold glow the gauges draw with, taken from the application's resources.
/// Plain geometry, rather than pulling a charting library into a desktop app.
/// </summary>
internal static class GaugeInk
{
    /// <summary>
    /// These getters call FindResource on every access, so each render picks up the current
    /// resource. FindResource throws when the key is missing.
    /// </summary>
    public static Brush Gold => (Brush)System.Windows.Application.Current.FindResource("Gold");
    public static Brush Track => (Brush)System.Windows.Application.Current.FindResource("Line");
    public static Brush Accent => (Brush)System.Windows.Application.Current.FindResource("Accent");

    /// <summary>
    /// Each call builds a new effect. A zero shadow depth puts the shadow evenly around the shape,
    /// so it reads as a halo rather than a cast shadow.
    /// </summary>
    public static System.Windows.Media.Effects.Effect Glow(double blur = 10) => new System.Windows.Media.Effects.DropShadowEffect
    {
        Color = Color.FromRgb(242, 196, 107), BlurRadius = blur, ShadowDepth = 0, Opacity = 0.65,
        RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
    };
}

/// <summary>
/// Route progress as an arc over the horizon: a gold line drawn to the fraction already done,
/// the rest of the route in the card's own line colour, and a plane at the current point.
/// </summary>
public sealed class RouteArc : FrameworkElement
{
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(RouteArc), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    public RouteArc() { Effect = GaugeInk.Glow(8); }

    /// <summary>An airliner seen from above, nose up.</summary>
    private static readonly Geometry Plane = Freeze(Geometry.Parse(
        "M12 2c.8 0 1.4 1.3 1.4 3v4.6l7.6 4.6v2l-7.6-2.4v4.4l2.2 1.7V21L12 20l-3.6 1v-1.1l2.2-1.7v-4.4L3 16.2v-2l7.6-4.6V5c0-1.7.6-3 1.4-3z"));

    /// <summary>
    /// Returns the same instance after freezing, so the static Plane field can be set in one
    /// expression. Frozen geometry is read-only and can be shared.
    /// </summary>
    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The point the fraction t of the way from a to b.</summary>
    private static Point Lerp(Point a, Point b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    protected override void OnRender(DrawingContext dc)
    {
        // Below 40 by 20 there is no room for the curve and plane, so nothing is drawn.
        if (ActualWidth < 40 || ActualHeight < 20) return;
        var start = new Point(10, ActualHeight - 8);
        var end = new Point(ActualWidth - 10, ActualHeight - 8);
        // The control point sits above the element's top, at a negative Y. The drawn peak still
        // lands inside: at H = 80 the apex is at y = 0.25·72 − 0.5·60 + 0.25·72 = 6.
        var crest = new Point(ActualWidth / 2, -ActualHeight * 0.75);

        // The whole route in the track colour, then the part already flown in gold over it.
        dc.DrawGeometry(null, new Pen(GaugeInk.Track, 3), Curve(start, crest, end));

        // De Casteljau split: mid and mid2 lie a fraction t along each control leg, and now lies
        // on the curve at t. Start, mid and now are the exact control points of the flown part, so
        // the gold lies on the track. At t = 0.5, now is the apex.
        double t = Math.Clamp(Progress, 0, 1);
        Point mid = Lerp(start, crest, t), mid2 = Lerp(crest, end, t);
        Point now = Lerp(mid, mid2, t);
        // Near zero the gold stroke is skipped, which leaves only the round caps as a dot.
        if (t > 0.001)
            dc.DrawGeometry(null, new Pen(GaugeInk.Gold, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                            Curve(start, mid, now));
        dc.DrawEllipse(GaugeInk.Gold, null, start, 5, 5);
        dc.DrawEllipse(Brushes.White, null, end, 5, 5);

        // The transforms apply in order. The 24-unit icon is first centred on the origin, then
        // turned, then moved to now.
        var plane = new TransformGroup();
        plane.Children.Add(new TranslateTransform(-12, -12));                           // centre the viewBox
        // The line from mid to mid2 is the curve's tangent at t. Atan2 measures from +X, and +90
        // turns the nose-up icon along the tangent. At t = 0.5 the tangent is level, so the plane
        // turns 90° and faces the destination.
        plane.Children.Add(new RotateTransform(Math.Atan2(mid2.Y - mid.Y, mid2.X - mid.X) * 180 / Math.PI + 90));
        plane.Children.Add(new TranslateTransform(now.X, now.Y));
        dc.PushTransform(plane);
        dc.DrawGeometry(Brushes.White, null, Plane);
        dc.Pop();
    }

    private static StreamGeometry Curve(Point from, Point control, Point to)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
        { c.BeginFigure(from, false, false); c.QuadraticBezierTo(control, to, isStroked: true, isSmoothJoin: false); }
        g.Freeze();
        return g;
    }
}

/// <summary>
/// A circular grade dial without a charting library: a dark track and a gold arc drawn to the
/// fraction already taken, a full gold ring once it is complete.
/// </summary>
public sealed class GradeRing : FrameworkElement
{
    public double Fraction { get; init; }
    public double Thickness { get; init; } = 9;

    public GradeRing() { Effect = GaugeInk.Glow(14); }

    protected override void OnRender(DrawingContext dc)
    {
        // Subtracting the full Thickness from the radius keeps the stroke, which spreads half its
        // width outward, inside the element.
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - Thickness;
        if (r <= 0) return;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.DrawEllipse(null, new Pen(GaugeInk.Track, Thickness), centre, r, r);
        double f = Math.Clamp(Fraction, 0, 1);
        // An ArcTo that ends where it starts draws nothing. A complete grade is therefore drawn as
        // a full ellipse.
        if (f >= 0.999) { dc.DrawEllipse(null, new Pen(GaugeInk.Gold, Thickness), centre, r, r); return; }
        if (f > 0.001)
        {
            var g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                // The angle runs clockwise from 12 o'clock, with x = sin and y = −cos. For f =
                // 0.25, a = π/2 and the arc ends at 3 o'clock. The large-arc flag is needed past
                // the halfway mark.
                double a = f * 2 * Math.PI;
                c.BeginFigure(new Point(centre.X, centre.Y - r), isFilled: false, isClosed: false);
                c.ArcTo(new Point(centre.X + r * Math.Sin(a), centre.Y - r * Math.Cos(a)),
                        new Size(r, r), 0, isLargeArc: f > 0.5, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            g.Freeze();
            dc.DrawGeometry(null, new Pen(GaugeInk.Gold, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, g);
        }
    }
}

/// <summary>An instrument compass with ticks, cardinal letters and a gold needle turned to the heading.</summary>
public sealed class CompassGauge : FrameworkElement
{
    public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
        nameof(Heading), typeof(double), typeof(CompassGauge), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Heading { get => (double)GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // The 2 taken off the radius keeps the 2-wide rim stroke inside the element.
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - 2;
        if (r <= 0) return;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.DrawEllipse(null, new Pen(GaugeInk.Track, 2), centre, r, r);
        var tickPen = new Pen(GaugeInk.Accent, 1.5);
        for (int a = 0; a < 360; a += 10)
        {
            double ang = a * Math.PI / 180;
            // Ticks every 10°, and each 30° tick is longer: it starts 10 in from the rim instead
            // of 6.
            double len = r - (a % 30 == 0 ? 10 : 6);
            dc.DrawLine(tickPen,
                new Point(centre.X + len * Math.Sin(ang), centre.Y - len * Math.Cos(ang)),
                new Point(centre.X + (r - 2) * Math.Sin(ang), centre.Y - (r - 2) * Math.Cos(ang)));
        }
        // Sizing the text with the display's PixelsPerDip keeps the letters sharp on scaled
        // monitors.
        double scale = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach ((string label, double dx, double dy) in new[] { ("N", 0, -1), ("E", 1, 0), ("S", 0, 1), ("W", -1, 0) })
        {
            var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, GaugeInk.Accent, scale);
            // Each letter is centred on a point 20 inside the rim, by subtracting half its
            // measured width and height.
            dc.DrawText(text, new Point(centre.X + dx * (r - 20) - text.Width / 2, centre.Y + dy * (r - 20) - text.Height / 2));
        }
        // Only the needle is pushed under the rotation, so the dial stays fixed. A positive angle
        // turns clockwise on screen, so heading 90 points east.
        dc.PushTransform(new RotateTransform(Heading, centre.X, centre.Y));
        var needle = new StreamGeometry();
        using (StreamGeometryContext c = needle.Open())
        {
            // The needle is a filled triangle. Its tip is 12 in from the rim, and its base is 16
            // wide and 20 further in.
            c.BeginFigure(new Point(centre.X, centre.Y - r + 12), isFilled: true, isClosed: true);
            c.LineTo(new Point(centre.X + 8, centre.Y - r + 32), isStroked: true, isSmoothJoin: false);
            c.LineTo(new Point(centre.X - 8, centre.Y - r + 32), isStroked: true, isSmoothJoin: false);
        }
        needle.Freeze();
        dc.DrawGeometry(GaugeInk.Gold, null, needle);
        dc.Pop();
    }
}

/// <summary>A half-circle gauge filled in gold to a fraction.</summary>
public sealed class ArcGauge : FrameworkElement
{
    public static readonly DependencyProperty FractionProperty = DependencyProperty.Register(
        nameof(Fraction), typeof(double), typeof(ArcGauge), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }

    public ArcGauge() { Effect = GaugeInk.Glow(); }

    protected override void OnRender(DrawingContext dc)
    {
        // A half circle needs half the width but the full height, so the radius is the smaller of
        // the two less a 10 margin. The centre sits 5 above the bottom edge.
        double r = Math.Min(ActualWidth / 2, ActualHeight) - 10;
        if (r <= 0) return;
        var centre = new Point(ActualWidth / 2, ActualHeight - 5);
        // At maps 0 to the left end, 0.5 to the top and 1 to the right end. For example, At(0.5) =
        // (cx, cy − r).
        Point At(double f) => new(centre.X - r * Math.Cos(f * Math.PI), centre.Y - r * Math.Sin(f * Math.PI));
        dc.DrawGeometry(null, new Pen(GaugeInk.Track, 10), Arc(At(0), At(1), r));
        double filled = Math.Clamp(Fraction, 0, 1);
        // The fill never passes half a circle, so Arc can always pass a small-arc flag.
        if (filled > 0.001) dc.DrawGeometry(null, new Pen(GaugeInk.Gold, 10), Arc(At(0), At(filled), r));
    }

    private static StreamGeometry Arc(Point from, Point to, double r)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open()) { c.BeginFigure(from, false, false); c.ArcTo(to, new Size(r, r), 0, false, SweepDirection.Clockwise, true, false); }
        g.Freeze();
        return g;
    }
}
