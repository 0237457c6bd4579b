using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviRa.Core;

/// <summary>
/// One line of the optional sim module's readings: the flight sample, plus the aircraft
/// and simulator identity.
///
/// A line carries a fixed set of fields, then any number of extras; every extra here is
/// "if present".
/// </summary>
/// <param name="Sample">The flight sample the line describes.</param>
/// <param name="Title">The aircraft title, for matching an aircraft layout.</param>
/// <param name="AtcModel">The aircraft's ATC model, a second key.</param>
/// <param name="SimName">The simulator's own name.</param>
public sealed record ModuleReading(SimSample Sample, string Title, string AtcModel, string SimName)
{
    /// <summary>
    /// The fixed fields in their order, then the extras as " key=value" pairs.
    /// </summary>
    private static readonly Regex Line = new(
        @"^title='(?<title>.*)' model='(?<model>.*)' sim='(?<sim>.*)' lat=(?<lat>\S+) lon=(?<lon>\S+) alt=(?<alt>\S+) gs=(?<gs>\S+) ias=(?<ias>\S+) hdg=(?<hdg>\S+) vs=(?<vs>\S+) ground=(?<ground>\w+) touchdown=(?<td>\S+) rate=(?<rate>\S+) slew=(?<slew>\w+) paused=(?<paused>\w+) fuel=(?<fuel>\S+) overspeed=(?<over>\w+) stall=(?<stall>\w+) brake=(?<brake>\w+) engines=(?<eng>\w+)(?: crashed=(?<crash>\w+))?(?<extras>(?: [a-z]+=\S+)*)$",
        RegexOptions.Compiled);

    // all module numbers are InvariantCulture, whatever the machine's locale.
    // An extra that is not a finite number is dropped rather than failing the line.

    private static double? Extra(Dictionary<string, string> extras, string key)
        => extras.TryGetValue(key, out var v)
           && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
           && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Any non-zero number reads as on, zero as off; absent or unreadable stays null rather than
    /// off.
    /// </summary>
    private static bool? ExtraOn(Dictionary<string, string> extras, string key)
        => Extra(extras, key) is { } v ? v != 0 : null;

    /// <summary>The reading rides as a 16-bit binary-coded-decimal number.</summary>
    public static int? Squawk(double bcd)
    {
        // Only the low 16 bits make up the code: each hex digit is one squawk digit, so 0x1200
        // gives 1200. A digit above 7 is not a valid transponder code and yields null.
        var hex = ((int)bcd).ToString("X4");
        return hex.All(c => c is >= '0' and <= '7') ? int.Parse(hex, CultureInfo.InvariantCulture) : null;
    }

    private static IReadOnlyList<bool>? Burning(Dictionary<string, string> extras)
    {
        // All four engine flags must be present and numeric, or the whole list is null, so a
        // partial report is never read as engines off.
        var engines = new[] { "burnone", "burntwo", "burnthree", "burnfour" }.Select(k => ExtraOn(extras, k)).ToList();
        return engines.All(e => e != null) ? engines.Select(e => e!.Value).ToList() : null;
    }

    public static ModuleReading? Parse(string line, DateTimeOffset at)
    {
        var m = Line.Match(line);
        if (!m.Success) return null;

        double Num(string name)
            => double.TryParse(m.Groups[name].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d : double.NaN;

        // Only the exact text "True" counts; any other word, such as "true" or "1", reads as
        // false.
        bool Bool(string name) => m.Groups[name].Value == "True";

        // Every fixed number has to be a finite number: a line with any of them
        // missing or unreadable is not a reading at all.
        if (new[] { "lat", "lon", "alt", "gs", "ias", "hdg", "vs", "td", "rate", "fuel" }
            .Any(name => !double.IsFinite(Num(name)))) return null;

        // Split('=', 2) keeps any later '=' inside the value. A key repeated on one line makes
        // ToDictionary throw, so such a line fails to parse rather than being dropped.
        var extras = m.Groups["extras"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);

        var sample = new SimSample
        {
            At = at,
            Lat = Num("lat"), Lon = Num("lon"),
            // ialt is indicated, falling back to the fixed altitude field when absent.
            AltFt = Extra(extras, "ialt") ?? Num("alt"),
            GroundSpeedKt = Num("gs"),
            IasKt = Num("ias"),
            Heading = Num("hdg"),
            VerticalFpm = Num("vs"),
            OnGround = Bool("ground"),
            TouchdownFpm = Num("td"),
            SimRate = Num("rate"),
            Slew = Bool("slew"),
            Paused = Bool("paused"),
            FuelLb = Num("fuel"),

            Overspeed = Bool("over"),
            Stall = Bool("stall"),
            ParkingBrake = Bool("brake"),
            // The simulator's own report of whether the aircraft is crashed; false when the
            // line does not carry it.
            Crashed = Bool("crash"),

            EngineRunning = Bool("eng"),
            BankDeg = Extra(extras, "bank"),
            PitchDeg = Extra(extras, "pitch"),
            TouchdownBankDeg = Extra(extras, "tdbank"),
            TouchdownPitchDeg = Extra(extras, "tdpitch"),
            LandingLight = ExtraOn(extras, "landinglt"),
            BeaconLight = ExtraOn(extras, "beaconlt"),
            StrobeLight = ExtraOn(extras, "strobelt"),
            NavLight = ExtraOn(extras, "navlt"),
            TaxiLight = ExtraOn(extras, "taxilt"),
            Seatbelts = ExtraOn(extras, "belts"),
            GForce = Extra(extras, "gforce"),
            // GSX service states, as the module reports them.
            GsxBoarding = (int?)Extra(extras, "gsxboard"),
            GsxDeboarding = (int?)Extra(extras, "gsxdeboard"),
            GsxDeparture = (int?)Extra(extras, "gsxdepart"),

            // radios; the transponder arrives as BCD and is decoded to its digits
            Com1Khz = Extra(extras, "comone"),
            Com2Khz = Extra(extras, "comtwo"),
            Squawk = Extra(extras, "squawk") is { } s ? Squawk(s) : null,

            EnginesBurning = Burning(extras),
            // The same "fmc" extra gives both whether an FMC is reported and its model number.
            PmdgFmc = ExtraOn(extras, "fmc"),
            // A non-zero value means an FMC is present; the cast truncates toward zero, so 737.9 gives
            // 737.
            PmdgFmcModel = (int?)Extra(extras, "fmc"),
            GsxPax = (int?)Extra(extras, "gsxpax"),
            GsxBoardedPax = (int?)Extra(extras, "gsxboarded"),
            GsxDeboardedPax = (int?)Extra(extras, "gsxdeboarded"),
            Autopilot = ExtraOn(extras, "apon"),
        };

        return new ModuleReading(sample, m.Groups["title"].Value, m.Groups["model"].Value, m.Groups["sim"].Value);
    }
}

/// <summary>
/// Reads the optional sim module's readings file as it grows, one line per tick.
///
/// Follows the newest file among several candidates, and starts at the END of the file
/// when it first finds one: anything already there is from when the sim was last up.
/// </summary>
public sealed class ModuleFollower
{
    private IReadOnlyList<string> _files;
    private string? _current;
    private long _position;
    private string _pending = "";
    private bool _startAtEnd = true;

    public ModuleFollower(IReadOnlyList<string> files) => _files = files;

    /// <summary>New readings since the last call. Reads nothing while no file exists.</summary>
    public List<ModuleReading> Poll(DateTimeOffset now)
    {
        var readings = new List<ModuleReading>();
        // The most recently written candidate wins, so switching sims moves the follower to the
        // file that is live now.
        var file = _files.Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        // With no file at startup, a file that appears later is new and is read from its start,
        // not skipped.
        if (file == null) { _startAtEnd = false; return readings; }

        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);   // the sim is writing it right now

            if (file != _current)
            {
                _current = file;
                _pending = "";
                // Only the first file found at startup skips its old contents; any file switched
                // to later is read from the beginning.
                _position = _startAtEnd ? stream.Length : 0;
            }
            _startAtEnd = false;

            // A file shorter than the last position was truncated or rewritten, so reading
            // restarts at zero and any half line is discarded.
            if (stream.Length < _position) { _position = 0; _pending = ""; }   // rewrote from scratch
            if (stream.Length == _position) return readings;

            stream.Seek(_position, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            _pending += reader.ReadToEnd();
            // The position moves to where the reading stopped, so bytes the writer appended after
            // ReadToEnd are read on the next poll.
            _position = stream.Position;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return readings;   // mid-write; the next tick gets it
        }

        // Only complete lines: a reader can see half a line while it is being written.
        int nl;
        // Text after the last newline stays in _pending until a later poll completes it; a line
        // that fails to parse is dropped without stopping the rest.
        while ((nl = _pending.IndexOf('\n')) >= 0)
        {
            var line = _pending[..nl].TrimEnd('\r');
            _pending = _pending[(nl + 1)..];
            if (ModuleReading.Parse(line, now) is { } r) readings.Add(r);
        }
        return readings;
    }
}
