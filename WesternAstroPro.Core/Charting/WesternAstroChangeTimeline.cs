/*
 * Builds a merged, date-sorted list of change events for a chart between two dates. Slow-planet
 * transits from the transit calendar add an event on each exact date, plus one on the leave date
 * when they end before the range end. Progressed Moon sign and phase are sampled once a month on
 * the 15th. A change from the previous month's sample is reported on the first of that month. The
 * result is ordered by date, then by a fixed category rank.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Core.Charting;

public sealed record WesternAstroChangeEvent(
    DateOnly Date,
    string Category,
    string Title,
    string Detail);

public static class WesternAstroChangeTimelineBuilder
{
    private static readonly string[] SlowMovingPlanets =
        { "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto" };

    /// <summary>
    /// The transit scan covers at most this many days, counted back from toDate.
    /// </summary>
    private const int MaxScanDays = 3650;

    public static IReadOnlyList<WesternAstroChangeEvent> Build(
        AstronomyEngineEphemeris ephemeris,
        NatalChart chart,
        DateOnly fromDate,
        DateOnly toDate)
    {
        var list = new List<WesternAstroChangeEvent>();
        // An empty or reversed range returns an empty list without any ephemeris work.
        if (toDate <= fromDate)
        {
            return list;
        }

        // Example: a 4000-day range scans transits only over its last 3650 days, while the monthly
        // progression loop below still covers the full range.
        var calendarFrom = toDate.DayNumber - fromDate.DayNumber > MaxScanDays
            ? toDate.AddDays(-MaxScanDays)
            : fromDate;

        var calendar = TransitCalendarCalculator.Calculate(
            ephemeris,
            chart.Points,
            calendarFrom,
            toDate,
            chart.Settings);

        // The calendar samples all its transit bodies; only those in SlowMovingPlanets become
        // events here.
        foreach (var e in calendar.Events.Where(x => SlowMovingPlanets.Contains(x.TransitPoint)))
        {
            list.Add(new WesternAstroChangeEvent(
                e.ExactDate,
                "トランジット成立",
                $"{WesternAstroGlossary.PointJa(e.TransitPoint)}が{WesternAstroGlossary.PointJa(e.NatalPoint)}へ{WesternAstroGlossary.AspectJa(e.Aspect)}",
                $"{e.Theme}{(e.Retrograde ? "・逆行中" : "")}（オーブ{e.MinOrb:0.0}°）"));

            // A window still open at toDate has LeaveDate equal to toDate, so this test keeps
            // unfinished transits from being reported as ending.
            if (e.LeaveDate < toDate)
            {
                list.Add(new WesternAstroChangeEvent(
                    e.LeaveDate,
                    "トランジット終了",
                    $"{WesternAstroGlossary.PointJa(e.TransitPoint)}と{WesternAstroGlossary.PointJa(e.NatalPoint)}の{WesternAstroGlossary.AspectJa(e.Aspect)}が終了",
                    e.Theme));
            }
        }

        var natal = new DateOnly(chart.Input.Year, chart.Input.Month, chart.Input.Day);
        ZodiacSign? prevMoon = null;
        string? prevPhase = null;
        // Months are walked by their first day, from fromDate's month through toDate's month
        // inclusive.
        var monthStart = new DateOnly(fromDate.Year, fromDate.Month, 1);
        var monthEnd = new DateOnly(toDate.Year, toDate.Month, 1);

        for (var monthCursor = monthStart; monthCursor <= monthEnd; monthCursor = monthCursor.AddMonths(1))
        {
            // The 15th stands for the whole month.
            var sampleDay = Math.Min(15, DateTime.DaysInMonth(monthCursor.Year, monthCursor.Month));
            var sampleDate = new DateOnly(monthCursor.Year, monthCursor.Month, sampleDay);
            var progression = ProgressionCalculator.Calculate(
                ephemeris,
                chart.JulianDayUt,
                natal,
                chart.Points,
                new ProgressionRequest(sampleDate),
                chart.Settings);

            var progMoon = progression.ProgressedPoints.First(p => p.Key == "Moon");
            var progSun = progression.ProgressedPoints.First(p => p.Key == "Sun");
            var phaseInfo = MoonPhaseCalculator.Phase(progSun.Longitude, progMoon.Longitude);

            // The first month never passes this test, because its first day is on or before
            // fromDate, so it only seeds the previous values. For example, fromDate 10 March
            // samples 15 March as the baseline, and the first possible event is 1 April.
            if (monthCursor > fromDate && monthCursor <= toDate)
            {
                // A change is dated on the first of the month although it was seen on the 15th;
                // the detail names the sample date.
                if (prevMoon is not null && prevMoon != progMoon.Sign)
                {
                    list.Add(new WesternAstroChangeEvent(
                        monthCursor,
                        "進行月（サイン）",
                        $"進行の月が{WesternAstroGlossary.SignJa(progMoon.Sign)}へ移動",
                        $"{sampleDate:yyyy年M月d日}時点のめやす"));
                }

                if (prevPhase is not null && prevPhase != phaseInfo.Phase)
                {
                    list.Add(new WesternAstroChangeEvent(
                        monthCursor,
                        "進行月相",
                        $"進行月相が{phaseInfo.Phase}へ切り替わり",
                        $"{sampleDate:yyyy年M月d日}時点のめやす"));
                }
            }

            prevMoon = progMoon.Sign;
            prevPhase = phaseInfo.Phase;
        }

        // Within a day, transit starts come before transit ends, then progressed sign, then
        // progressed phase. OrderBy is stable, so equal keys keep their insertion order.
        return list
            .OrderBy(e => e.Date)
            .ThenBy(e => CategoryOrder(e.Category))
            .ToList();
    }

    private static int CategoryOrder(string category) => category switch
    {
        "トランジット成立" => 0,
        "トランジット終了" => 1,
        "進行月（サイン）" => 2,
        "進行月相" => 3,
        _ => 9,
    };
}
