/*
 * Builds twelve monthly rows for one calendar year. The transit calendar is computed once for the
 * whole year and then sliced by month. For each month a fresh secondary progression is run for the
 * 15th to read the progressed Moon's phase and sign.
 */
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Core.Charting;

public static class MonthlyDeepReportBuilder
{
    /// <summary>
    /// 各月: トランジット全件と、各月15日時点の二次進行による月相・月のサイン。
    /// </summary>
    public static IReadOnlyList<MonthlyDeepReportMonthRow> BuildYear(
        AstronomyEngineEphemeris ephemeris,
        NatalChart chart,
        int year)
    {
        var rangeStart = new DateOnly(year, 1, 1);
        var rangeEnd = new DateOnly(year, 12, 31);
        var calendar = TransitCalendarCalculator.Calculate(
            ephemeris,
            chart.Points,
            rangeStart,
            rangeEnd,
            chart.Settings,
            maxOrb: 1.0);

        var birthDate = new DateOnly(chart.Input.Year, chart.Input.Month, chart.Input.Day);
        var list = new List<MonthlyDeepReportMonthRow>(12);
        for (int month = 1; month <= 12; month++)
        {
            // Events are bucketed by their exact date, so each lands in exactly one month, ordered
            // by date and then by tighter orb first.
            var monthEvents = calendar.Events.Where(e => e.ExactDate.Year == year && e.ExactDate.Month == month)
                .OrderBy(e => e.ExactDate).ThenBy(e => e.MinOrb)
                .ToList();
            // 月の15日（存在する日に丸め）
            int day = Math.Min(15, DateTime.DaysInMonth(year, month));
            var target = new DateOnly(year, month, day);
            var prog = ProgressionCalculator.Calculate(ephemeris, chart.JulianDayUt, birthDate, chart.Points, new ProgressionRequest(target), chart.Settings);
            // Sun and Moon are always among ProgressionCalculator's progressed planets, so these
            // lookups find a match.
            var prSun = prog.ProgressedPoints.First(p => p.Key == "Sun");
            var prMoon = prog.ProgressedPoints.First(p => p.Key == "Moon");
            var phase = MoonPhaseCalculator.Phase(prSun.Longitude, prMoon.Longitude);
            list.Add(new MonthlyDeepReportMonthRow(month, monthEvents, phase.Phase, prMoon.Sign));
        }

        return list;
    }
}
