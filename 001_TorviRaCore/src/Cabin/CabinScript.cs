using System.Globalization;
using TorviRa.Core.Voice;

namespace TorviRa.Core.Cabin;

/// <summary>
/// The cabin crew's words, and the pieces of the captain's that are spoken the same way everywhere.
/// </summary>
public static class CabinScript
{
    /// <summary>The place as spoken: "London Heathrow Airport" is "London Heathrow". Null gives "".</summary>
    public static string Place(string? airportName)
    {
        var name = (airportName ?? "").Trim();
        return name.EndsWith(" Airport", StringComparison.OrdinalIgnoreCase) ? name[..^" Airport".Length].Trim() : name;
    }

    /// <summary>"one hour and ten minutes", "forty five minutes", "two hours".</summary>
    public static string Duration(int minutes)
    {
        int hours = minutes / 60, rest = minutes % 60;
        string Part(int n, string unit) => Numbers.Words(n) + " " + unit + (n == 1 ? "" : "s");
        return hours == 0 ? Part(rest, "minute")
            : rest == 0 ? Part(hours, "hour")
            : Part(hours, "hour") + " and " + Part(rest, "minute");
    }

    /// <summary>"Northwind Airways flight one zero zero four"; a flight without digits is said as written.</summary>
    public static string FlightSpoken(string flight, string airline)
    {
        var digits = Numbers.Digits(flight);
        return $"{airline} flight {(digits.Length > 0 ? digits : flight)}";
    }

    /// <summary>The purser asking the captain, over the interphone, whether boarding may start.</summary>
    public static string ReadyToBoard(int pax) =>
        $"Captain, it's the purser. The cabin is ready and we have {Count(pax)} passengers waiting at the gate. Can we start boarding?";

    /// <summary>The purser telling the captain that everyone is on board.</summary>
    public static string BoardingComplete(int pax) =>
        $"Captain, boarding is complete. We have {Count(pax)} passengers on board and the cabin is ready for the doors to close.";

    /// <summary>The welcome PA as boarding starts.</summary>
    public static string BoardingWelcome(CabinFlight f) =>
        $"Good day ladies and gentlemen, and welcome aboard {FlightSpoken(f.Flight, f.Airline)} to {Place(f.Destination)}. " +
        "Please find your seat, stow your bags in the overhead lockers or under the seat in front of you, and keep the aisle clear.";

    /// <summary>The safety demonstration PA.</summary>
    public static string SafetyDemo(CabinFlight f) =>
        "Ladies and gentlemen, please give us your attention for the safety demonstration. Fasten your seat belt by " +
        "inserting the metal tip into the buckle and pulling the strap tight. The emergency exits are at the front, over " +
        "the wings and at the rear; look for the one nearest you. If the cabin pressure drops, oxygen masks will drop " +
        "from above: pull one down, place it over your nose and mouth, and fit your own before helping others. Your life " +
        "jacket is under your seat. Please switch your electronic devices to flight mode. Thank you.";

    /// <summary>The PA as the first service begins, the belts sign off.</summary>
    public static string ServiceStarts(CabinFlight f) =>
        $"Ladies and gentlemen, the captain has switched off the seat belt sign. In a few minutes we'll come through the " +
        $"cabin with drinks and snacks. On behalf of {f.Airline}, enjoy your flight.";

    /// <summary>The PA as the descent starts.</summary>
    public static string Descent(CabinFlight f) =>
        $"Ladies and gentlemen, we've started our descent into {Place(f.Destination)}. Please return to your seats, fasten " +
        "your seat belts, bring your seat backs upright, fold away your tables and open the window blinds.";

    /// <summary>The PA after landing.</summary>
    public static string Arrival(CabinFlight f) =>
        $"Ladies and gentlemen, welcome to {Place(f.Destination)}. Please stay seated with your seat belt fastened until " +
        "the aircraft has come to a complete stop and the seat belt sign has been switched off.";

    /// <summary>The PA at the gate as deboarding starts.</summary>
    public static string Goodbye(CabinFlight f) =>
        $"Ladies and gentlemen, you may now leave the aircraft. Please take all your belongings with you. Thank you for " +
        $"flying {f.Airline}, and we hope to see you again soon.";

    private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);
}
