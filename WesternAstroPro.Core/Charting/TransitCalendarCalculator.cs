/*
 * Steps day by day from start to end inclusive and takes each transiting body's shifted longitude
 * at noon UTC. It tests each one against the selected natal points for the five major aspect
 * angles. A window per combination records entry, last in-orb day, tightest day and retrograde
 * state. When a later sample falls outside the orb, the window becomes an event and is dropped.
 * Windows still open after the last day are closed as they stand, and all events are sorted by
 * exact date.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Core.Charting;

/// <summary>日次サンプリング（正午UTC）によるトランジット期間算出。オーブ内に入った日を入口、オーブ最小の日を正確日、オーブ内の最終日を出口とする簡易法。
/// サンプル間で始まり終わる接触は検出されないことがあります。</summary>
public static class TransitCalendarCalculator
{
    private static readonly string[] TransitPlanets =
    {
        "Sun", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto"
    };

    private static readonly string[] NatalTargets =
        { "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Asc", "MC" };

    private static readonly IReadOnlyDictionary<AspectType, double> MajorAngles = new Dictionary<AspectType, double>
    {
        [AspectType.Conjunction] = 0.0,
        [AspectType.Sextile] = 60.0,
        [AspectType.Square] = 90.0,
        [AspectType.Trine] = 120.0,
        [AspectType.Opposition] = 180.0,
    };

    private sealed class Window
    {
        public DateOnly Enter;   // オーブ内に初めて入った日
        public DateOnly Last;    // 閾値内の最終日
        public DateOnly Exact;   // オーブが最小の日
        public double MinOrb;
        public bool Retrograde;
    }

    public static TransitCalendar Calculate(
        AstronomyEngineEphemeris ephemeris,
        IReadOnlyList<AstroPoint> natalPoints,
        DateOnly start,
        DateOnly end,
        ChartSettings settings,
        double maxOrb = 1.0)
    {
        // Only natal points whose key appears in NatalTargets are tested; others in the list are
        // ignored.
        var targets = natalPoints.Where(p => NatalTargets.Contains(p.Key)).ToList();
        // Keyed by transit body, natal point and aspect, so each combination has at most one open
        // window at a time. A later return into orb after closing opens a new window and a
        // separate event.
        var open = new Dictionary<(string transit, string natal, AspectType aspect), Window>();
        var closed = new List<TransitEvent>();

        for (var date = start; date <= end; date = date.AddDays(1))
        {
            var jd = JulianDay.FromUtc(new DateTimeOffset(date.Year, date.Month, date.Day, 12, 0, 0, TimeSpan.Zero));
            var ayanamsaDeg = AyanamsaCalculator.Resolve(settings, jd, null);
            foreach (var planetKey in TransitPlanets)
            {
                var point = ephemeris.CalculateBody(jd, Enum.Parse<Planet>(planetKey));
                var moving = AyanamsaCalculator.ShiftLongitude(point.Longitude, ayanamsaDeg);

                foreach (var target in targets)
                {
                    var distance = AngleMath.AngularDistance(moving, target.Longitude);
                    foreach (var (aspect, angle) in MajorAngles)
                    {
                        var key = (planetKey, target.Key, aspect);
                        // Example: a distance of 89.4 against Square 90 gives orb 0.6, inside the
                        // default maxOrb of 1.0.
                        var orb = Math.Abs(distance - angle);
                        if (orb <= maxOrb)
                        {
                            if (!open.TryGetValue(key, out var w))
                            {
                                w = new Window { Enter = date, Exact = date, MinOrb = orb, Retrograde = point.Retrograde };
                                open[key] = w;
                            }

                            w.Last = date;
                            // Strict less-than keeps the earliest day when two samples tie on the
                            // smallest orb. Retrograde is taken from that tightest day.
                            if (orb < w.MinOrb)
                            {
                                w.MinOrb = orb;
                                w.Exact = date;
                                w.Retrograde = point.Retrograde;
                            }
                        }
                        else if (open.TryGetValue(key, out var w))
                        {
                            closed.Add(CloseWindow(planetKey, target.Key, aspect, w));
                            open.Remove(key);
                        }
                    }
                }
            }
        }

        // Windows still in orb on the end date are emitted too, so their last day is simply the
        // end date rather than a real exit.
        foreach (var ((planetKey, targetKey, aspect), w) in open)
        {
            closed.Add(CloseWindow(planetKey, targetKey, aspect, w));
        }

        // Among events sharing an exact date, tighter contacts come first.
        var events = closed.OrderBy(e => e.ExactDate).ThenBy(e => e.MinOrb).ToList();
        return new TransitCalendar(start, end, events);
    }

    /// <summary>
    /// MinOrb is rounded to two decimals only here; window comparisons used the full value.
    /// </summary>
    private static TransitEvent CloseWindow(string transit, string natal, AspectType aspect, Window w) =>
        new(transit, natal, aspect, w.Enter, w.Exact, w.Last, Math.Round(w.MinOrb, 2), w.Retrograde,
            ForecastCalculator.ThemeFor(transit, aspect));
}
