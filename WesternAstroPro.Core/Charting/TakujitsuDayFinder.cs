/*
 * Walks a run of consecutive days and takes the Sun and Moon at noon UTC on each one. It derives
 * that day's moon phase from their longitudes and emits one entry for every purpose whose required
 * phase label equals it. Entries come out by date, then in TakujitsuPurposes.Ordered order, so a
 * day can yield several entries or none.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Core.Charting;

/// <summary>択日：各目的に対応する月相と、その日（正午UTC）の月相が一致した日を抽出します。</summary>
public sealed record TakujitsuDayEntry(
    DateOnly Date,
    string Purpose,
    string MoonPhaseLabel,
    ZodiacSign MoonSign,
    string Reason);

public static class TakujitsuDayFinder
{
    public static IReadOnlyList<TakujitsuDayEntry> Find(
        AstronomyEngineEphemeris ephemeris,
        DateOnly fromDate,
        int days)
    {
        var entries = new List<TakujitsuDayEntry>();
        // A zero or negative days count skips the loop and returns an empty list. Day i is
        // fromDate plus i, so days = 3 from the 1st covers the 1st, 2nd and 3rd.
        for (var i = 0; i < days; i++)
        {
            var date = fromDate.AddDays(i);
            // Noon UTC is the single sample for the whole date.
            var jd = JulianDay.FromUtc(new DateTimeOffset(
                date.Year, date.Month, date.Day, 12, 0, 0, TimeSpan.Zero));
            var sun = ephemeris.CalculateBody(jd, Planet.Sun);
            var moon = ephemeris.CalculateBody(jd, Planet.Moon);
            var phase = MoonPhaseCalculator.Phase(sun.Longitude, moon.Longitude);

            foreach (var purpose in TakujitsuPurposes.Ordered)
            {
                // Labels are compared as strings, so a purpose matches only when its label equals
                // the phase text exactly.
                if (TakujitsuPurposes.PhaseLabelByPurpose[purpose] != phase.Phase)
                {
                    continue;
                }

                entries.Add(new TakujitsuDayEntry(
                    date,
                    purpose,
                    phase.Phase,
                    moon.Sign,
                    $"月相「{phase.Phase}」（月は{WesternAstroGlossary.SignJa(moon.Sign)}）"));
            }
        }

        return entries;
    }
}
