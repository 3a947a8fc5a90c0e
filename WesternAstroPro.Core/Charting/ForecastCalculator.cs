/*
 * Produces a monthly forecast from the natal Sun, Moon, Asc and MC points. For each month from the
 * start month to the end date, it samples Jupiter, Saturn, Mars and Venus once and finds the
 * nearest major aspect each makes to those natal points. The month's tightest aspect becomes a
 * themed entry, and all aspect strengths add up to a monthly intensity score. A transit calendar
 * for the same date range is attached to the result.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Core.Charting;

public static class ForecastCalculator
{
    private static readonly string[] TransitPoints = ["Jupiter", "Saturn", "Mars", "Venus"];
    private static readonly string[] NatalPoints = ["Sun", "Moon", "Asc", "MC"];
    private static readonly IReadOnlyDictionary<AspectType, double> MajorAngles = new Dictionary<AspectType, double>
    {
        [AspectType.Conjunction] = 0,
        [AspectType.Sextile] = 60,
        [AspectType.Square] = 90,
        [AspectType.Trine] = 120,
        [AspectType.Opposition] = 180
    };

    public static ForecastResult Calculate(AstronomyEngineEphemeris ephemeris, IReadOnlyList<AstroPoint> natalPoints, ForecastRequest request, ChartSettings settings)
    {
        var entries = new List<ForecastEntry>();
        var monthly = new List<MonthlyIntensity>();
        // The cursor starts on day 1 of the start month, and the guard stops the loop after 240
        // months.
        var cursor = new DateOnly(request.Start.Year, request.Start.Month, 1);
        var last = request.End;
        var guard = 0;
        for (; cursor <= last && guard < 240; cursor = cursor.AddMonths(1))
        {
            guard++;
            // Because the cursor is always on day 1, each month is sampled at noon UTC on the 15th
            // (1 + 14, capped at 28).
            var sample = new DateTimeOffset(cursor.Year, cursor.Month, Math.Min(cursor.Day + 14, 28), 12, 0, 0, TimeSpan.Zero);
            var jd = JulianDay.FromUtc(sample);
            var ayanamsa = AyanamsaCalculator.Resolve(settings, jd);
            ForecastEntry? best = null;
            double intensity = 0;
            foreach (var tp in TransitPoints)
            {
                var planet = Enum.Parse<Planet>(tp);
                // The ayanamsa is resolved for each sample date, so the transit longitude is in
                // the same zodiac the settings choose.
                var transit = AyanamsaCalculator.ShiftLongitude(ephemeris.CalculateBody(jd, planet).Longitude, ayanamsa);
                foreach (var np in natalPoints.Where(p => NatalPoints.Contains(p.Key)))
                {
                    var match = ClosestMajorAspect(transit, np.Longitude, 12);
                    if (match is null) continue;
                    var (asp, orb) = match.Value;
                    // Strength falls off linearly within the 12° orb: an orb of 3° gives 0.75, and
                    // an orb of 12° gives 0.
                    var strength = Math.Max(0, 1 - orb / 12.0);
                    intensity += strength;
                    // The strict less-than keeps the first pair found when two orbs tie.
                    if (best is null || orb < best.Orb)
                    {
                        best = new ForecastEntry(cursor, tp, np.Key, asp, orb, Theme(tp, asp), Math.Round(strength * 100, 1));
                    }
                }
            }
            // Only entries are capped by MaxMonths, so monthly intensity is still recorded for
            // every month.
            if (best is not null && entries.Count < request.MaxMonths) entries.Add(best);
            // The summed strengths are scaled by 100/4: a sum of 1.5 gives 37.5. With up to 16
            // pairs, the score can go above 100.
            monthly.Add(new MonthlyIntensity(cursor.Year, cursor.Month, Math.Round(intensity * 100 / 4.0, 1)));
        }
        var calendar = TransitCalendarCalculator.Calculate(ephemeris, natalPoints, request.Start, request.End, settings);
        return new ForecastResult(request.Start, request.End, entries, monthly, calendar);
    }

    private static (AspectType Aspect, double Orb)? ClosestMajorAspect(double a, double b, double maxOrb)
    {
        // Each major angle is compared with the AngularDistance separation, and the one with the
        // smallest difference wins.
        var d = AngleMath.AngularDistance(a, b);
        var best = AspectType.Conjunction;
        var bestOrb = double.MaxValue;
        foreach (var (aspect, angle) in MajorAngles)
        {
            var orb = Math.Abs(d - angle);
            if (orb < bestOrb) { bestOrb = orb; best = aspect; }
        }
        // A separation of 95° gives Square with an orb of 5. A separation of 30° is 30° from both
        // Conjunction and Sextile, so it exceeds maxOrb and returns null.
        return bestOrb <= maxOrb ? (best, bestOrb) : null;
    }

    private static string Theme(string transitPoint, AspectType aspect) => ThemeFor(transitPoint, aspect);

    public static string ThemeFor(string transitPoint, AspectType aspect)
    {
        var theme = transitPoint switch
        {
            "Jupiter" => "拡大・発展",
            "Saturn" => "基盤・責任",
            "Mars" => "行動・推進",
            "Venus" => "調和・支援",
            "Sun" => "焦点・活力",
            "Uranus" => "変化・刷新",
            "Neptune" => "理想・曖昧",
            "Pluto" => "変容・徹底",
            _ => "見直し"
        };
        // Square and Opposition add the suffix to the base theme, and transit points not listed
        // fall back to the default theme.
        return aspect is AspectType.Opposition or AspectType.Square ? theme + "（調整局面）" : theme;
    }
}
