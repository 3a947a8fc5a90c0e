/*
 * For one year, places Jupiter, Saturn, Mars and Venus at noon UTC on the birth month and day.
 * Each is shifted by the ayanamsa resolved for that instant. Calling it once per year gives those
 * planets' signs on each birthday anniversary.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Core.Charting;

/// <summary>出生月日と同じ月日の年ごとの木星・土星・火星・金星の星座。</summary>
public static class ThemeYearSnapshotCalculator
{
    /// <summary>
    /// Each key must name a Planet member, since Compute parses it with Enum.Parse.
    /// </summary>
    public static readonly IReadOnlyList<string> TransitPlanetKeys = ["Jupiter", "Saturn", "Mars", "Venus"];

    public static ThemeYearSnapshot Compute(
        AstronomyEngineEphemeris ephemeris,
        ChartSettings settings,
        BirthData birth,
        int year)
    {
        var (month, day) = ReferenceMonthDay(birth);
        var jd = JulianDay.FromUtc(new DateTimeOffset(year, month, day, 12, 0, 0, TimeSpan.Zero));
        var ayanamsaDeg = AyanamsaCalculator.Resolve(settings, jd, null);
        var points = TransitPlanetKeys.Select(key =>
        {
            var tropical = ephemeris.CalculateBody(jd, Enum.Parse<Planet>(key));
            var sidereal = AyanamsaCalculator.ShiftLongitude(tropical.Longitude, ayanamsaDeg);
            // Sign and degree are recomputed from the shifted longitude so all three agree; other
            // fields keep their tropical values.
            return tropical with
            {
                Longitude = sidereal,
                Sign = AngleMath.SignOf(sidereal),
                DegreeInSign = AngleMath.DegreeInSign(sidereal),
            };
        }).ToList();

        return new ThemeYearSnapshot(year, points);
    }

    private static (int Month, int Day) ReferenceMonthDay(BirthData birth)
    {
        var month = birth.Month;
        var day = birth.Day;
        // 29 February maps to 28 February in every year, so the date built from it is valid in
        // non-leap years too.
        if (month == 2 && day == 29)
        {
            day = 28;
        }

        return (month, day);
    }
}
