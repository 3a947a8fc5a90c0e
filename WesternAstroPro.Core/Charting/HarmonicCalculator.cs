using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Charting;

public static class HarmonicCalculator
{
    private static readonly string[] Bodies = ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto"];

    public static HarmonicChart Calculate(IReadOnlyList<AstroPoint> points, int harmonic, ChartSettings settings)
    {
        // Out-of-range harmonics are clamped: 40 becomes 32, and 0 becomes 1.
        var h = Math.Clamp(harmonic, 1, 32);
        var converted = Bodies
            .Select(k => points.FirstOrDefault(p => p.Key == k))
            .Where(p => p is not null)
            .Select(p => p!)
            .Select(p =>
            {
                // A longitude of 100° in harmonic 5 gives 500°, which normalizes to 140°.
                var lon = AngleMath.Normalize360(p.Longitude * h);
                return new AstroPoint(p.Key, lon, AngleMath.SignOf(lon), AngleMath.DegreeInSign(lon), null, null, null);
            })
            .ToList();
        var aspects = AspectDetector.Detect(converted, settings);
        return new HarmonicChart(h, converted, aspects);
    }
}
