/*
 * Builds the three text lines of a chart summary band. The first gives the sun, moon and ascendant
 * signs, the second the transit in effect on a given date or else the next one, and the third the
 * progressed moon's sign and phase. Each helper reads one optional part of the chart and returns a
 * fixed message when that part is absent.
 */
namespace WesternAstroPro.Core.Charting;

using WesternAstroPro.Core.Domain;

/// <summary>太陽・月・ASCの一行要約、現在有効なトランジット、進行月サイン — 鑑定コックピットと横長チャートの帯。</summary>
public sealed record WesternAstroCockpitSnapshot(
    string PointsLine,
    string TransitLine,
    string ProgressedMoonLine);

public static class WesternAstroCockpitSnapshotBuilder
{
    public static WesternAstroCockpitSnapshot Build(NatalChart chart, DateOnly asOf)
    {
        var ascLine = chart.Ascendant is null
            ? "ASC不明（出生時刻要）"
            : $"ASC {WesternAstroGlossary.SignJa(chart.Ascendant.Sign)}";

        return new WesternAstroCockpitSnapshot(
            PointsLine: $"太陽 {WesternAstroGlossary.SignJa(chart.Sun.Sign)}・月 {WesternAstroGlossary.SignJa(chart.Moon.Sign)}・{ascLine}",
            TransitLine: BuildTransitLine(chart, asOf),
            ProgressedMoonLine: BuildProgressedMoonLine(chart));
    }

    private static string BuildTransitLine(NatalChart chart, DateOnly asOf)
    {
        var events = chart.Forecast?.Calendar?.Events;
        if (events is null || events.Count == 0)
        {
            return "運勢サイクルが未計算です（鑑定実行後に表示されます）。";
        }

        // An event is active when asOf lies inside its inclusive enter–leave range. The one with
        // the exact date nearest asOf wins, so on 5 June an event exact on 3 June (2 days off)
        // beats one exact on 10 June (5 days off).
        var active = events
            .Where(e => e.EnterDate <= asOf && asOf <= e.LeaveDate)
            .OrderBy(e => Math.Abs(e.ExactDate.DayNumber - asOf.DayNumber))
            .FirstOrDefault();

        if (active is not null)
        {
            // The phase depends only on the exact date against asOf: the same day is exact, a
            // later date is applying and an earlier one is separating.
            var phase = active.ExactDate == asOf ? "正確" : active.ExactDate > asOf ? "接近中" : "離反中";
            return $"成立中　{WesternAstroGlossary.PointJa(active.TransitPoint)} {WesternAstroGlossary.AspectJa(active.Aspect)} {WesternAstroGlossary.PointJa(active.NatalPoint)}（{phase}・{active.Theme}）";
        }

        // Only events starting strictly after asOf are considered here, so an event that has
        // already ended is never shown.
        var next = events
            .Where(e => e.EnterDate > asOf)
            .OrderBy(e => e.EnterDate)
            .FirstOrDefault();
        if (next is not null)
        {
            return $"今後　{next.EnterDate:M/d}〜　{WesternAstroGlossary.PointJa(next.TransitPoint)} {WesternAstroGlossary.AspectJa(next.Aspect)} {WesternAstroGlossary.PointJa(next.NatalPoint)}（{next.Theme}）";
        }

        return "対象期間内に成立するトランジットはありません。";
    }

    private static string BuildProgressedMoonLine(NatalChart chart)
    {
        var progression = chart.Progression;
        if (progression is null)
        {
            return "運勢サイクルが未計算です（鑑定実行後に表示されます）。";
        }

        // The points are looked up by the literal keys Sun and Moon; if either is missing the line
        // is empty rather than an error.
        var sun = progression.ProgressedPoints.FirstOrDefault(p => p.Key == "Sun");
        var moon = progression.ProgressedPoints.FirstOrDefault(p => p.Key == "Moon");
        if (sun is null || moon is null)
        {
            return "";
        }

        // The phase needs both progressed longitudes, even though only the moon's sign is printed.
        var phase = MoonPhaseCalculator.Phase(sun.Longitude, moon.Longitude);
        return $"進行の月　{WesternAstroGlossary.SignJa(moon.Sign)}・{phase.Phase}";
    }
}
