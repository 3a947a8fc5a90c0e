/*
 * Builds a twelve-month by five-planet grid of transit cells, starting at the forecast calendar's
 * start month or, without a calendar, the current month. For each planet and month, Build keeps
 * the calendar events whose enter–leave span overlaps the month and picks one. It sets the cell's
 * phase by comparing that event's exact date with the month bounds. Find looks up a single cell by
 * planet key and month index.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>月×惑星のセル。</summary>
public sealed record TransitStrengthCell(
    int MonthIndex,
    string PlanetKey,
    TransitStrengthPhase Phase,
    string? NatalPoint,
    string? AspectLabel);

/// <summary>逆行帯グラフのデータ。</summary>
public sealed record TransitStrengthGraphData(
    IReadOnlyList<string> MonthLabels,
    IReadOnlyList<(string Key, string JaName)> Planets,
    IReadOnlyList<TransitStrengthCell> Cells)
{
    /// <summary>
    /// Linear scan over all cells; returns null when nothing matches, such as month index 12 or an
    /// unknown key.
    /// </summary>
    public TransitStrengthCell? Find(string planetKey, int monthIndex)
        => Cells.FirstOrDefault(c => c.PlanetKey == planetKey && c.MonthIndex == monthIndex);
}

/// <summary>
/// NatalChart から 12ヶ月×5行の逆行帯グラフデータを組み立てる。
/// UI にも WPF にも依存しない、純粋なデータ整形ロジック。
/// </summary>
public static class TransitStrengthGraphBuilder
{
    private const int MonthCount = 12;

    private static readonly (string Key, string JaName)[] OuterPlanets =
    [
        ("Jupiter", "木星"),
        ("Saturn", "土星"),
        ("Uranus", "天王星"),
        ("Neptune", "海王星"),
        ("Pluto", "冥王星"),
    ];

    /// <summary>NatalChart から逆行帯グラフ用データを組み立てる。</summary>
    public static TransitStrengthGraphData Build(NatalChart chart)
    {
        // カレンダーの開始日 = 見通し期間の開始月
        var calendar = chart.Forecast?.Calendar;
        // Day is forced to 1 so every AddMonths step below lands on a month start.
        var start = calendar is not null
            ? new DateOnly(calendar.Start.Year, calendar.Start.Month, 1)
            : new DateOnly(DateTime.Now.Year, DateTime.Now.Month, 1);

        var months = Enumerable.Range(0, MonthCount)
            .Select(i => start.AddMonths(i))
            .ToList();

        // A month 3 in a year ending in 25 becomes "25/03".
        var monthLabels = months
            .Select(m => $"{m.Year % 100:00}/{m.Month:00}")
            .ToList();

        var events = calendar?.Events ?? Array.Empty<TransitEvent>();
        var cells = new List<TransitStrengthCell>();

        foreach (var (key, jaName) in OuterPlanets)
        {
            var byPlanet = events.Where(e => e.TransitPoint == key).ToList();
            for (int m = 0; m < months.Count; m++)
            {
                var monthStart = months[m];
                // Inclusive last day: a month start minus nothing plus one month minus one day,
                // e.g. the 28th for a non-leap February.
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);

                // Inclusive overlap test, so an event touching the month on a single day still
                // counts.
                var hits = byPlanet
                    .Where(e => e.EnterDate <= monthEnd && e.LeaveDate >= monthStart)
                    .ToList();

                if (hits.Count == 0)
                {
                    // Every planet-month pair gets a cell, so Cells always holds 60 entries.
                    cells.Add(new TransitStrengthCell(
                        m, key, TransitStrengthPhase.None, null, null));
                    continue;
                }

                // 複数ヒットが月内に重なる場合は、折返しを含むものを優先
                var pick = hits
                    .OrderBy(e => e.ExactDate >= monthStart && e.ExactDate <= monthEnd ? 0 : 1)
                    .ThenBy(e => e.MinOrb)
                    .First();

                // Among equally placed hits the smallest MinOrb wins; exact date before the month
                // means Separating, after means Approaching, inside means Exact.
                var phase = pick.ExactDate < monthStart ? TransitStrengthPhase.Separating
                          : pick.ExactDate > monthEnd   ? TransitStrengthPhase.Approaching
                          : TransitStrengthPhase.Exact;

                cells.Add(new TransitStrengthCell(
                    m,
                    key,
                    phase,
                    WesternAstroGlossary.PointJa(pick.NatalPoint),
                    WesternAstroGlossary.AspectJa(pick.Aspect)));
            }
        }

        // Row order of Planets follows the OuterPlanets array.
        return new TransitStrengthGraphData(monthLabels, OuterPlanets, cells);
    }
}
