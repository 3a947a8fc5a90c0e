/*
 * Computes solar arc directions by the day-for-a-year rule. Elapsed years up to the target date
 * become days added to the birth Julian day. The Sun's shifted longitude at that day, minus the
 * natal Sun, gives the arc. Every listed natal point is advanced by this arc, and the directed
 * points are then checked for tight major aspects to the natal classical bodies and angles.
 */
namespace WesternAstroPro.Core.Charting;

using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

/// <summary>ソーラーアーク進行（太陽進行度）の計算です。</summary>
public static class SolarArcCalculator
{
    private static readonly string[] DirectedKeys =
        ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Asc", "MC"];

    private const double MaxOrb = 1.0;

    /// <summary>ソーラーアークを計算します。</summary>
    public static SolarArcResult Calculate(AstronomyEngineEphemeris ephemeris, double jdBirthUt, DateOnly birthDate, IReadOnlyList<AstroPoint> natalPoints, DateOnly targetDate, ChartSettings settings)
    {
        // Example: 3652 days elapsed is about 9.999 years, so the Sun is read roughly ten days
        // after birth.
        double years = (targetDate.DayNumber - birthDate.DayNumber) / 365.2425;
        double jdTarget = jdBirthUt + years;

        // First throws if the natal list has no Sun.
        var natalSun = natalPoints.First(p => p.Key == "Sun").Longitude;

        // 一日一年法で進めた太陽とネイタル太陽の差をソーラーアークとする
        var sunArc = AngleMath.Normalize360(
            AyanamsaCalculator.ShiftLongitude(
                ephemeris.CalculateBody(jdTarget, Planet.Sun).Longitude,
                AyanamsaCalculator.Resolve(settings, jdTarget))
            - natalSun);

        var directed = new List<AstroPoint>();
        foreach (var key in DirectedKeys)
        {
            var natal = natalPoints.FirstOrDefault(p => p.Key == key);
            if (natal is null)
            {
                continue;
            }

            // Directed points carry a d. prefix so they stay distinct from natal keys in the
            // aspect list.
            var lon = AngleMath.Normalize360(natal.Longitude + sunArc);
            directed.Add(new AstroPoint($"d.{key}", lon, AngleMath.SignOf(lon), AngleMath.DegreeInSign(lon)));
        }

        var natalBodies = natalPoints.Where(p => DignityCalculator.IsClassical(p.Key) || p.Key is "Asc" or "MC").ToList();
        var aspects = new List<Aspect>();
        foreach (var d in directed)
        {
            foreach (var n in natalBodies)
            {
                var sep = AngleMath.AngularDistance(d.Longitude, n.Longitude);
                foreach (var (type, exact) in AspectDetector.ExactAngles)
                {
                    if (!AspectDetector.MajorAspects.Contains(type))
                    {
                        continue;
                    }

                    var diff = Math.Abs(sep - exact);
                    if (diff > MaxOrb)
                    {
                        continue;
                    }

                    // The score is linear: a 0.25° miss against the 1° orb scores 75, and an exact
                    // hit scores 100.
                    var score = Math.Clamp(100.0 * (1.0 - diff / MaxOrb), 0.0, 100.0);
                    aspects.Add(new Aspect(d.Key, n.Key, type, exact, sep, diff, MaxOrb, score, true));
                }
            }
        }

        return new SolarArcResult(targetDate, Math.Round(sunArc, 3), directed, aspects.OrderBy(x => x.Orb).ToList());
    }
}
