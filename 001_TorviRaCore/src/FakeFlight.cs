namespace TorviRa.Core;

/// <summary>
/// Generates simulator samples for testing the recorder without a simulator running: a flight from
/// gate to gate, one sample a second, with enough time on the ground before take-off for the recorder
/// to anchor the flight at its departure, and fuel burning throughout.
/// </summary>
public static class FakeFlight
{
    public static IEnumerable<SimSample> Between(
        double fromLat, double fromLon, double toLat, double toLon,
        TimeSpan airborne, DateTimeOffset start, double landingFpm = 180)
    {
        var at = start;
        double fuel = 12000;
        // Fractions of a second are dropped, and a span under one second skips the air leg
        // entirely.
        int secondsAirborne = (int)airborne.TotalSeconds;
        // Compass bearing in degrees from a flat lat/lon difference, normalised to 0–360; due east
        // gives atan2(+, 0) = 90.
        double heading = (Math.Atan2(toLon - fromLon, toLat - fromLat) * 180 / Math.PI + 360) % 360;

        // A minute at the gate with the engines running and the brakes set.
        for (int i = 0; i < 60; i++)
        {
            // Sample reads the captured 'at' and 'fuel', so each sample takes the current time and
            // 'at' advances only after it is yielded.
            yield return Sample(fromLat, fromLon, 300, 0, 0, 0, true, brake: true, engine: true);
            at = at.AddSeconds(1);
        }

        for (int i = 0; i < 300; i++) // five minutes of taxi to the runway
        {
            yield return Sample(fromLat, fromLon, 300, 15, 15, 0, true);
            at = at.AddSeconds(1);
        }

        for (int i = 0; i < 30; i++) // accelerate to rotation
        {
            // Speed rises 5 kt a second, from 0 to 145 kt on the last sample.
            yield return Sample(fromLat, fromLon, 300, 5 * i, 5 * i, 0, true);
            at = at.AddSeconds(1);
        }

        // The air leg: climb, cruise by ground speed, then descend and land.
        for (int i = 0; i < secondsAirborne; i++)
        {
            // f runs from 0 to just under 1, so the last airborne point falls short of the
            // destination, which the ground samples then take.
            double f = (double)i / secondsAirborne;
            bool climbing = f < 0.2;
            bool descending = f > 0.8;
            // Climb and descent are each a fifth of the air leg; at f = 0.9 the altitude is 300 +
            // 11700 × 0.5 = 6150 ft.
            double alt = climbing
                ? 300 + 11700 * f / 0.2
                : descending
                    ? 300 + 11700 * (1 - f) / 0.2
                    : 12000;
            // A constant rate over that fifth; for a 3600 s leg that is 11700 / 720 × 60 = 975
            // fpm.
            double climbFpm = climbing
                ? 11700 / (secondsAirborne * 0.2) * 60
                : descending
                    ? -11700 / (secondsAirborne * 0.2) * 60
                    : 0;
            yield return Sample(
                fromLat + (toLat - fromLat) * f, fromLon + (toLon - fromLon) * f,
                alt, 300, 250, climbFpm, false);
            at = at.AddSeconds(1);
        }

        for (int i = 0; i < 30; i++) // brake down, clear the runway
        {
            // Falls 5 kt a second from 140 kt and holds at 10 kt from the 27th sample.
            yield return Sample(toLat, toLon, 300, Math.Max(10, 140 - 5 * i), Math.Max(10, 140 - 5 * i), 0, true, touchdown: landingFpm);
            at = at.AddSeconds(1);
        }

        for (int i = 0; i < 240; i++) // taxi to the gate
        {
            yield return Sample(toLat, toLon, 300, 15, 15, 0, true, touchdown: landingFpm);
            at = at.AddSeconds(1);
        }

        for (int i = 0; i < 30; i++) // engines off, brakes set, at the gate
        {
            yield return Sample(toLat, toLon, 300, 0, 0, 0, true, brake: true, engine: false, touchdown: landingFpm);
            at = at.AddSeconds(1);
        }

        SimSample Sample(double lat, double lon, double alt, double gs, double ias, double vs,
            bool ground, bool brake = false, bool engine = true, double touchdown = 0)
        {
            var sample = new SimSample
            {
                At = at,
                Lat = lat,
                Lon = lon,
                AltFt = alt,
                GroundSpeedKt = gs,
                IasKt = ias,
                Heading = heading,
                VerticalFpm = vs,
                OnGround = ground,
                ParkingBrake = brake,
                EngineRunning = engine,
                FuelLb = fuel,
                TouchdownFpm = touchdown,
            };
            // Fuel drops after the sample is built, so the first sample shows the full 12000 lb.
            fuel -= 0.5; // about 1,800 lb an hour
            return sample;
        }
    }
}
