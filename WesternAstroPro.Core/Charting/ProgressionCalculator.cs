/*
 * Computes secondary progressions for a target date, taking one day after birth per year of age,
 * for the Sun through Saturn. It then finds major aspects within 1.5° between each progressed
 * planet and the natal points that pass the classical check or are the Asc or MC.
 */
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Core.Charting;

public static class ProgressionCalculator
{
    private static readonly Planet[] ProgressedPlanets =
    [
        Planet.Sun, Planet.Moon, Planet.Mercury, Planet.Venus,
        Planet.Mars, Planet.Jupiter, Planet.Saturn
    ];

    public static ProgressionResult Calculate(
        AstronomyEngineEphemeris ephemeris,
        double jdBirthUt,
        DateOnly birthDate,
        IReadOnlyList<AstroPoint> natalPoints,
        ProgressionRequest request,
        ChartSettings settings)
    {
        // Age in years becomes the same number of days after birth, e.g. 10957 days of life gives
        // ≈30.0 years, so the chart is cast about 30 days after birth.
        var ageYears = (request.TargetDate.DayNumber - birthDate.DayNumber) / 365.2425;
        var progressedJd = jdBirthUt + ageYears;
        // The ayanamsa is resolved for the progressed moment, so every progressed planet is
        // shifted by one shared value.
        var ayanamsaDeg = AyanamsaCalculator.Resolve(settings, progressedJd);
        var progressedPoints = ProgressedPlanets
            .Select(p => AyanamsaCalculator.Shift(ephemeris.CalculateBody(progressedJd, p), ayanamsaDeg))
            .ToList();

        var progressedAspects = new List<Aspect>();
        var natalTargets = natalPoints
            .Where(p => DignityCalculator.IsClassical(p.Key) || p.Key is "Asc" or "MC")
            .ToList();

        foreach (var progressed in progressedPoints)
        {
            foreach (var natal in natalTargets)
            {
                var diff = AngleMath.AngularDistance(progressed.Longitude, natal.Longitude);
                foreach (var (type, exactAngle) in AspectDetector.ExactAngles)
                {
                    if (!AspectDetector.MajorAspects.Contains(type)) continue;
                    var orb = Math.Abs(diff - exactAngle);
                    if (orb > 1.5) continue;
                    // Strength falls linearly from 100 when exact to 0 at the 1.5° limit, e.g. an
                    // orb of 0.75 gives 50.
                    var strength = Math.Clamp(100.0 * (1.0 - orb / 1.5), 0, 100);
                    progressedAspects.Add(new Aspect($"p.{progressed.Key}", natal.Key, type, exactAngle, diff, orb, 1.5, strength, true));
                }
            }
        }

        return new ProgressionResult(
            request.TargetDate,
            Math.Round(ageYears, 2),
            progressedPoints,
            progressedAspects.OrderBy(x => x.Orb).ToList());
    }
}
