/*
 * Shows a topmost window with a north-up diagram of the airport the current ATC controller is
 * using, rebuilt from scratch by Refill. Refill runs once in the constructor, every two seconds on
 * the timer, and whenever the service raises Changed, which is queued onto the window's
 * dispatcher. With no controller or no airport layout it shows a waiting message; otherwise Draw
 * projects runways, taxi paths, stands, the planned route, ground traffic and your aircraft into
 * local metres and fits them into one square canvas. Closing the window unhooks it from the
 * service, stops the timer and raises Closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorviRa.Core;
using TorviRa.Core.Atc;

namespace TorviRa;

/// <summary>
/// The airport the controller is working, from above: its runways, taxiways and stands from the
/// sim's own report, the taxi route the controller has in mind, your aircraft and the traffic on
/// the ground. North is up.
/// </summary>
public sealed class AirportMapWindow
{
    /// <summary>The drawing's size in device-independent pixels.</summary>
    private const double Size = 460;

    private readonly Window _window;
    private readonly AtcService _atc;
    private readonly StackPanel _panel = new() { Margin = new Thickness(20, 18, 20, 14) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    public event EventHandler? Closed;

    public AirportMapWindow(Window owner, AtcService atc)
    {
        _atc = atc;
        _window = Dialog.Shell(null!, "Airport map", 500);
        _window.Topmost = true;
        _window.ShowInTaskbar = true;
        // Beside the ATC window rather than over it.
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Places the window 12 pixels to the right of the owner's edge, clamped at zero so it
        // never opens off the left or top of the screen.
        _window.Left = Math.Max(0, owner.Left + owner.ActualWidth + 12);
        _window.Top = Math.Max(0, owner.Top);
        _window.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) _window.Close(); };
        _atc.Changed += Changed;
        _timer.Tick += (_, _) => Refill();
        // Unhooking and stopping here means neither the service nor the timer can redraw a closed
        // window.
        _window.Closed += (s, e) =>
        {
            _atc.Changed -= Changed;
            _timer.Stop();
            Closed?.Invoke(this, e);
        };
        Dialog.Fill(_window, _panel, false);
        Refill();
        _timer.Start();
    }

    /// <summary>The service may fire off the UI thread, so the redraw is queued onto the window's.</summary>
    private void Changed() => _window.Dispatcher.BeginInvoke(Refill);

    public void Show() => _window.Show();

    public void Activate()
    {
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void Refill()
    {
        _panel.Children.Clear();
        AtcController? c = _atc.Controller;
        SimAirport? airport = c?.MapAirport;
        if (c is null || airport is null)
        {
            _panel.Children.Add(Ui.SubTitle("Airport map"));
            _panel.Children.Add(Ui.Text(c is null
                ? "The map shows once ATC is running for your flight."
                : "Waiting for the sim's layout of this airport. It comes in once the add-on has sent it.", true));
        }
        else
        {
            // Falls back to the ICAO code when the sim reports no name.
            _panel.Children.Add(Look.Header(airport.Name.Length > 0 ? airport.Name : airport.Icao, airport.Icao, null));
            _panel.Children.Add(Draw(c, airport));
            _panel.Children.Add(Ui.Text("Your aircraft in red, the taxi route in blue, other aircraft in gold.", true));
        }
        var close = Ui.Button("Close", _window.Close, "Ghost");
        close.Margin = new Thickness(0, 6, 0, 0);
        _panel.Children.Add(Ui.Row(close));
    }

    private UIElement Draw(AtcController c, SimAirport a)
    {
        // Runway ends, half a length either side of the centre along the heading.
        var runways = a.Runways.Select(r =>
        {
            (double x, double z) = Taxi.Local(a, r.Lat, r.Lon);
            // Converts feet to metres and halves the result; Sin gives the east offset and Cos the
            // north offset. For example, a 10,000 ft runway on heading 90 gives about 1524 m
            // either side of its centre along x, with z unchanged.
            double half = r.LengthFt / 3.28084 / 2, rad = r.Heading * Math.PI / 180;
            return (r.Primary, X1: x - Math.Sin(rad) * half, Z1: z - Math.Cos(rad) * half, X2: x + Math.Sin(rad) * half, Z2: z + Math.Cos(rad) * half);
        }).ToList();

        // Everything drawn fits the square, north up, with the same scale both ways.
        var xs = a.TaxiPoints.Select(p => p.X).Concat(a.Parkings.Select(p => p.X)).Concat(runways.SelectMany(r => new[] { r.X1, r.X2 })).DefaultIfEmpty(0).ToList();
        // DefaultIfEmpty(0) keeps Min and Max from throwing when an airport has no points, stands
        // or runways.
        var zs = a.TaxiPoints.Select(p => p.Z).Concat(a.Parkings.Select(p => p.Z)).Concat(runways.SelectMany(r => new[] { r.Z1, r.Z2 })).DefaultIfEmpty(0).ToList();
        double minX = xs.Min(), maxZ = zs.Max();
        // The larger span sets one scale for both axes, leaving a 10 px margin on each side. For
        // example, a 2000 m span gives 440 / 2000 = 0.22 px per metre. Math.Max(1, …) avoids
        // dividing by zero when everything sits at one spot.
        double scale = (Size - 20) / Math.Max(1, Math.Max(xs.Max() - minX, maxZ - zs.Min()));
        // Z is flipped because canvas Y grows downward, so larger Z (north) is drawn higher.
        // Traffic and your aircraft are not counted in the bounds, so ClipToBounds hides any that
        // fall outside.
        Point At(double x, double z) => new(10 + (x - minX) * scale, 10 + (maxZ - z) * scale);

        var canvas = new Canvas { Width = Size, Height = Size, Background = Look.Brush("Deep"), ClipToBounds = true };
        void Line(Point p, Point q, string colour, double width) =>
            canvas.Children.Add(new Line { X1 = p.X, Y1 = p.Y, X2 = q.X, Y2 = q.Y, Stroke = Look.Brush(colour), StrokeThickness = width, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        void Dot(Point p, string colour, double size, string? tip = null)
        {
            var dot = new Ellipse { Width = size, Height = size, Fill = Look.Brush(colour), ToolTip = tip };
            Canvas.SetLeft(dot, p.X - size / 2);
            Canvas.SetTop(dot, p.Y - size / 2);
            canvas.Children.Add(dot);
        }

        // Runway paths are skipped because runways are drawn separately as thicker lines.
        foreach (var path in a.TaxiPaths.Where(p => !p.IsRunway))
        {
            // A path of type 3 ends at a stand, the others at a taxi point.
            (double X, double Z)? end = path.Type == 3
                ? path.End >= 0 && path.End < a.Parkings.Count ? (a.Parkings[path.End].X, a.Parkings[path.End].Z) : null
                : path.End >= 0 && path.End < a.TaxiPoints.Count ? (a.TaxiPoints[path.End].X, a.TaxiPoints[path.End].Z) : null;
            // Paths whose start or end index falls outside the lists are dropped instead of
            // throwing.
            if (path.Start < 0 || path.Start >= a.TaxiPoints.Count || end is not { } e) continue;
            Line(At(a.TaxiPoints[path.Start].X, a.TaxiPoints[path.Start].Z), At(e.X, e.Z), "Line", 2);
        }
        foreach (SimParking stand in a.Parkings)
            Dot(At(stand.X, stand.Z), "Line", 4);
        foreach (var r in runways)
        {
            Line(At(r.X1, r.Z1), At(r.X2, r.Z2), "Text", 6);
            var label = new TextBlock { Text = r.Primary, FontSize = 11, Foreground = Look.Brush("Text") };
            // The label sits just right of and below the X1 end, the end behind the centre along
            // the heading.
            Point end = At(r.X1, r.Z1);
            Canvas.SetLeft(label, end.X + 4);
            Canvas.SetTop(label, end.Y + 2);
            canvas.Children.Add(label);
        }

        // Items drawn later sit on top, so the route, traffic and your own dot are layered over
        // the layout.
        SimSample? me = _atc.Last;
        if (me is not null)
        {
            // Local metres, as Taxi.Local gives them, though Taxi.RouteShape names them Lat and Lon.
            var route = c.MapRoute(me.Lat, me.Lon);
            for (int i = 1; i < route.Count; i++)
                Line(At(route[i - 1].Item1, route[i - 1].Item2), At(route[i].Item1, route[i].Item2), "Accent", 3);
        }
        foreach (TrafficInfo t in c.Traffic.Where(t => t.OnGround))
        {
            (double x, double z) = Taxi.Local(a, t.Lat, t.Lon);
            Dot(At(x, z), "Gold", 8, t.Flight.Length > 0 ? t.Flight : "Traffic");
        }
        // A position of exactly zero latitude and longitude is treated as no fix, and the dot is
        // left out.
        if (me is not null && (me.Lat != 0 || me.Lon != 0))
        {
            (double x, double z) = Taxi.Local(a, me.Lat, me.Lon);
            Dot(At(x, z), "Down", 10, "You");
        }

        // DownOnly lets the drawing shrink in a narrower window but never grow beyond 460.
        return new Viewbox { Child = canvas, StretchDirection = StretchDirection.DownOnly, MaxWidth = Size };
    }
}
