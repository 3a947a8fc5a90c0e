/*
 * Builds three post-card records from ephemeris positions and master catalog rows. The Moon card
 * takes Sun and Moon positions at noon UTC on the given date, derives the phase from their
 * longitudes, and adds sign labels and a hint. The transit card computes a whole year for the
 * reference chart and keeps only the requested month. The zodiac card filters catalog rows to the
 * twelve-sign group.
 */
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Presentation.ViewModels;

public sealed record SnsMoonTodayCard(DateOnly Date, string MoonSignLabel, string MoonPhaseLabel, string ElementLabel, string ModalityLabel, string SignHint);
public sealed record SnsMonthlyTransitRow(string DateLabel, string TransitLabel, string Theme);
public sealed record SnsMonthlyTransitsCard(int Year, int Month, IReadOnlyList<SnsMonthlyTransitRow> Rows);
public sealed record SnsZodiacRow(string SignLabel, string Hint);
public sealed record SnsZodiacIntroCard(IReadOnlyList<SnsZodiacRow> Rows);

public static class SnsContentBuilder
{
    public static SnsMoonTodayCard BuildMoonToday(DateOnly date)
    {
        var ephemeris = new AstronomyEngineEphemeris();
        // The position is taken at noon UTC, so the Moon's sign for the date is the sign it
        // occupies at midday.
        double jd = JulianDay.FromUtc(new DateTimeOffset(date.Year, date.Month, date.Day, 12, 0, 0, TimeSpan.Zero));
        var moon = ephemeris.CalculateBody(jd, Planet.Moon);
        var sun = ephemeris.CalculateBody(jd, Planet.Sun);
        var phase = MoonPhaseCalculator.Phase(sun.Longitude, moon.Longitude);
        return new SnsMoonTodayCard(
            date,
            WesternAstroGlossary.SignJa(moon.Sign),
            phase.Phase,
            WesternAstroGlossary.ElementJa(WesternAstroGlossary.ElementOf(moon.Sign)),
            WesternAstroGlossary.ModalityJa(WesternAstroGlossary.ModalityOf(moon.Sign)),
            SignHintOf(moon.Sign));
    }

    public static SnsMonthlyTransitsCard BuildMonthlyTransits(NatalChart referenceChart, DateOnly date)
    {
        var ephemeris = new AstronomyEngineEphemeris();
        var year = KaiunTechoBuilder.BuildYear(ephemeris, referenceChart, date.Year);
        // An empty list replaces both a missing month and a null MajorTransits, so the card always
        // has a non-null row list.
        var rows = (year.FirstOrDefault(m => m.Month == date.Month)?.MajorTransits ?? Array.Empty<TransitEvent>())
            .Select(e => new SnsMonthlyTransitRow(
                $"{e.ExactDate:M/d}",
                $"{WesternAstroGlossary.PointJa(e.TransitPoint)}{WesternAstroGlossary.AspectJa(e.Aspect)}{WesternAstroGlossary.PointJa(e.NatalPoint)}",
                e.Theme))
            .ToList();
        return new SnsMonthlyTransitsCard(date.Year, date.Month, rows);
    }

    public static SnsZodiacIntroCard BuildZodiacIntro()
    {
        var rows = MasterCatalog.BuildMasterRows()
            .Where(r => r.Group == "12サイン")
            .Select(r => new SnsZodiacRow(r.Label, r.Value))
            .ToList();
        return new SnsZodiacIntroCard(rows);
    }

    private static string SignHintOf(ZodiacSign sign)
    {
        string label = WesternAstroGlossary.SignJa(sign);
        // The match is on the Japanese label rather than the enum, so a label that differs from
        // the catalog gives an empty hint; the catalog is rebuilt on every call.
        return MasterCatalog.BuildMasterRows()
            .FirstOrDefault(r => r.Group == "12サイン" && r.Label == label)?.Value ?? "";
    }
}
