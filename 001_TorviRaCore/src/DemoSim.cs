using System.Globalization;
using TorviRa.Core.Atc;

namespace TorviRa.Core;

/// <summary>
/// The made-up aircraft of the demo flight: flies gate to gate between two airports along the
/// great circle, one sample a second in real time, as <see cref="FakeFlight"/> does for the
/// tests. With a controller it waits at the gate and at the holding point for its clearances,
/// flies the vectors and levels it is given, and tunes and squawks what it is told.
/// </summary>
public sealed class DemoSim
{
    private enum Stage { Gate, Push, AwaitTaxi, TaxiOut, HoldShort, Roll, Air, Rollout, TaxiIn, Parked }

    // Its own timetable on the ground, used where no controller says when to go on.
    private const double GateSeconds = 60, PushSeconds = 60, TaxiOutSeconds = 240, HoldSeconds = 20;
    private const double TaxiKt = 15, PushKt = 4, RotateKt = 150, RollAccelKt = 5, BrakingKt = 3;
    private const double ClimbFpm = 2500, DescentFpm = 2500;
    // Three miles a thousand feet down to where it touches down, this far short of the gate.
    private const double TouchdownNm = 2, FeetPerNm = 1000 / 3.0;
    private const double ApproachNm = 12, ParkedWithinNm = 0.02;
    private const double TouchdownFpm = -150;

    private readonly AirportInfo _from, _to;
    private readonly int _cruiseFt;
    private readonly Func<AtcController?> _controller;
    private volatile Timer? _timer;
    private SynchronizationContext? _context;

    private Stage _stage = Stage.Gate;
    private double _inStage;
    private DateTimeOffset? _at;
    private double _lat, _lon, _alt, _heading, _gs, _ias, _vs, _touchdown;
    private double _fuel = 14000;

    /// <summary>At the gate of <paramref name="from"/>, bound for <paramref name="to"/>; the controller, if any, is asked on each sample.</summary>
    public DemoSim(AirportInfo from, AirportInfo to, int cruiseFt, Func<AtcController?> controller)
    {
        _from = from;
        _to = to;
        _cruiseFt = cruiseFt;
        _controller = controller;
        _lat = from.Latitude;
        _lon = from.Longitude;
        _alt = from.ElevationFt;
        _heading = Geo.Bearing(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
    }

    /// <summary>One sample a second, on the thread that called <see cref="Start"/>.</summary>
    public event Action<SimSample>? Sample;

    /// <summary>What the aircraft is doing, in a line for the status bar.</summary>
    public string? Status { get; private set; }

    /// <summary>Starts flying, one sample a second.</summary>
    public void Start()
    {
        if (_timer != null) return;
        // Samples go back to the caller's thread: the app's handler touches the window.
        _context = SynchronizationContext.Current;
        _timer = new Timer(_ =>
        {
            if (_context is { } ui) ui.Post(_ => Fly(), null);
            else Fly();
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    /// <summary>Stops flying; no sample follows.</summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Fly()
    {
        // A tick already posted when Stop ran is dropped.
        if (_timer == null) return;
        Sample?.Invoke(Next(DateTimeOffset.UtcNow));
    }

    /// <summary>Moves the aircraft on to the given time and returns where it is then.</summary>
    public SimSample Next(DateTimeOffset at)
    {
        // A stalled timer never makes the aircraft jump more than a few seconds.
        var dt = _at is { } last ? Math.Clamp((at - last).TotalSeconds, 0, 5) : 0;
        _at = at;
        _inStage += dt;
        var ctrl = _controller();
        var step = ctrl?.State.Step;
        var distance = Geo.Distance(_lat, _lon, _to.Latitude, _to.Longitude);

        switch (_stage)
        {
            case Stage.Gate when ctrl == null ? _inStage >= GateSeconds : step >= AtcStep.PushApproved:
                Enter(Stage.Push); break;
            case Stage.Push when _inStage >= PushSeconds:
                Enter(Stage.AwaitTaxi); break;
            case Stage.AwaitTaxi when ctrl == null || step >= AtcStep.TaxiCleared:
                Enter(Stage.TaxiOut); break;
            case Stage.TaxiOut when _inStage >= TaxiOutSeconds:
                Enter(Stage.HoldShort); break;
            case Stage.HoldShort when ctrl == null ? _inStage >= HoldSeconds : step >= AtcStep.TakeoffCleared:
                Enter(Stage.Roll); break;
            case Stage.Roll when _ias >= RotateKt:
                Enter(Stage.Air); break;
            // Touches down only once down on the glide path; high, it goes round the field and
            // comes back.
            case Stage.Air when distance <= TouchdownNm && _alt - _to.ElevationFt <= 200:
                Enter(Stage.Rollout);
                _alt = _to.ElevationFt;
                _vs = 0;
                _touchdown = TouchdownFpm;
                break;
            case Stage.Rollout when _gs <= TaxiKt:
                Enter(Stage.TaxiIn); break;
            case Stage.TaxiIn when distance <= ParkedWithinNm:
                Enter(Stage.Parked);
                (_lat, _lon) = (_to.Latitude, _to.Longitude);
                break;
        }

        var toward = Geo.Bearing(_lat, _lon, _to.Latitude, _to.Longitude);
        switch (_stage)
        {
            case Stage.Gate:
                _gs = 0;
                Status = ctrl == null ? "At the gate, starting up" : "At the gate, waiting for push and start";
                break;
            case Stage.Push:
                _gs = PushKt;
                Status = "Pushing back";
                break;
            case Stage.AwaitTaxi:
                _gs = 0;
                Status = "Pushed back, waiting for taxi clearance";
                break;
            case Stage.TaxiOut:
                _gs = TaxiKt;
                _heading = toward;
                Status = "Taxiing to the runway";
                break;
            case Stage.HoldShort:
                _gs = 0;
                Status = ctrl == null ? "Holding short" : "Holding short, waiting for take-off clearance";
                break;
            case Stage.Roll:
                _gs = Math.Min(RotateKt, _gs + RollAccelKt * dt);
                Status = "Taking off";
                break;
            case Stage.Air:
                Airborne(ctrl, distance, toward, dt);
                break;
            case Stage.Rollout:
                _gs = Math.Max(TaxiKt, _gs - BrakingKt * dt);
                Status = "Landed at " + _to.Ident + ", slowing down";
                break;
            case Stage.TaxiIn:
                _gs = TaxiKt;
                _heading = toward;
                Status = "Taxiing to the gate";
                break;
            case Stage.Parked:
                _gs = 0;
                Status = "Parked at the gate, engines off";
                break;
        }
        if (_stage != Stage.Air) { _ias = _gs; _vs = 0; }

        // Pushing back moves it tail first.
        var (lat, lon) = Geo.Along(_lat, _lon, _stage == Stage.Push ? (_heading + 180) % 360 : _heading, _gs * dt / 3600);
        (_lat, _lon) = (lat, lon);
        var onGround = _stage != Stage.Air;
        var engines = _stage != Stage.Parked;
        _fuel -= dt * (onGround ? 0.15 : 0.7);

        var state = ctrl?.State;
        return new SimSample
        {
            At = at,
            Lat = _lat,
            Lon = _lon,
            AltFt = _alt,
            GroundSpeedKt = _gs,
            IasKt = _ias,
            Heading = _heading,
            VerticalFpm = _vs,
            OnGround = onGround,
            TouchdownFpm = _touchdown,
            FuelLb = _fuel,
            ParkingBrake = _stage is Stage.Gate or Stage.AwaitTaxi or Stage.Parked,
            EngineRunning = engines,
            EnginesBurning = [engines, engines],
            BeaconLight = engines,
            NavLight = true,
            TaxiLight = _stage is Stage.TaxiOut or Stage.TaxiIn,
            LandingLight = _stage is Stage.Roll or Stage.Rollout || !onGround && _alt < 10000,
            StrobeLight = _stage is Stage.Roll or Stage.Air or Stage.Rollout,
            Seatbelts = _stage != Stage.Parked && (onGround || _alt < 10000),
            // Tuned to the station it is told to call, so the controller hears it.
            Com1Khz = double.TryParse(state?.Frequency, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ? mhz * 1000 : null,
            Squawk = int.TryParse(state?.Squawk, NumberStyles.None, CultureInfo.InvariantCulture, out var code) ? code : null,
        };
    }

    /// <summary>The air leg: up to the cleared or cruise level, then down three miles a thousand feet.</summary>
    private void Airborne(AtcController? ctrl, double distance, double toward, double dt)
    {
        var cleared = ctrl?.State.ClearedAltitude ?? 0;
        var ceiling = Math.Min(_cruiseFt, cleared > 0 ? cleared : _cruiseFt);
        var profile = _to.ElevationFt + Math.Max(0, distance - TouchdownNm) * FeetPerNm;
        var target = Math.Min(ceiling, profile);
        // Closes a tenth of the gap a second: it stays close behind the glide path and levels
        // off without overshooting.
        _vs = Math.Clamp((target - _alt) * 6, -DescentFpm, ClimbFpm);
        _alt += _vs * dt / 60;

        var wanted = distance < ApproachNm ? 150 : _alt < 10000 ? 250 : 280;
        _ias += Math.Clamp(wanted - _ias, -2 * dt, 2 * dt);
        // True airspeed grows about 2% a thousand feet; no wind.
        _gs = _ias * (1 + 0.02 * _alt / 1000);
        _heading = ctrl?.State is { ApproachCleared: false, VectorHeading: > 0 and var vector } ? vector : toward;

        Status = distance < ApproachNm ? "On approach to " + _to.Ident
            : _vs > 300 ? $"Climbing to {Whole(ceiling)} ft"
            : _vs < -300 ? $"Descending, {Whole(distance)} nm to {_to.Ident}"
            : $"Cruising at {Whole(Math.Round(_alt / 100) * 100)} ft";
    }

    private void Enter(Stage stage)
    {
        _stage = stage;
        _inStage = 0;
    }

    private static string Whole(double value) => value.ToString("0", CultureInfo.InvariantCulture);
}
