/*
 * Turns a natal chart into twelve monthly almanac rows for one calendar year. Transits are
 * computed once for the whole year and then sliced by month, while the progressed chart is
 * recomputed for each month's sample day; both use the chart's points and settings. Rows come back
 * in month order, 1 to 12.
 */
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Core.Charting;

public sealed record KaiunTechoMonthRow(
    int Month,
    IReadOnlyList<TransitEvent> MajorTransits,
    string ProgressedMoonPhaseLabel,
    ZodiacSign ProgressedMoonSign);

public static class KaiunTechoBuilder
{
    /// <summary>
    /// Cap on transits kept in each month row.
    /// </summary>
    private const int MaxTransitsPerMonth = 3;

    public static IReadOnlyList<KaiunTechoMonthRow> BuildYear(
        AstronomyEngineEphemeris ephemeris,
        NatalChart chart,
        int year)
    {
        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);
        var transitCalendar = TransitCalendarCalculator.Calculate(
            ephemeris,
            chart.Points,
            from,
            to,
            chart.Settings,
            1.0);

        var natalDate = new DateOnly(chart.Input.Year, chart.Input.Month, chart.Input.Day);
        var rows = new List<KaiunTechoMonthRow>(12);

        for (var month = 1; month <= 12; month++)
        {
            // Keeps the three events with the smallest MinOrb in the month, then re-sorts those by
            // exact date; a month with no events yields an empty list.
            var topTransits = transitCalendar.Events
                .Where(e => e.ExactDate.Year == year && e.ExactDate.Month == month)
                .OrderBy(e => e.MinOrb)
                .Take(MaxTransitsPerMonth)
                .OrderBy(e => e.ExactDate)
                .ToList();

            // Samples the progression at mid-month; every month has at least 28 days, so this is
            // always the 15th.
            var day = Math.Min(15, DateTime.DaysInMonth(year, month));
            var target = new DateOnly(year, month, day);
            var progressed = ProgressionCalculator.Calculate(
                ephemeris,
                chart.JulianDayUt,
                natalDate,
                chart.Points,
                new ProgressionRequest(target),
                chart.Settings);

            // First throws if the progressed points lack a Sun or Moon entry, which stops the
            // whole year.
            var prgSun = progressed.ProgressedPoints.First(p => p.Key == "Sun");
            var prgMoon = progressed.ProgressedPoints.First(p => p.Key == "Moon");
            var phase = MoonPhaseCalculator.Phase(prgSun.Longitude, prgMoon.Longitude);

            rows.Add(new KaiunTechoMonthRow(
                month,
                topTransits,
                phase.Phase,
                prgMoon.Sign));
        }

        return rows;
    }
}
