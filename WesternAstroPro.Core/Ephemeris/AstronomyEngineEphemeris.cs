/*
 * Computes geocentric ecliptic positions for the ten bodies through Astronomy Engine, along with
 * sidereal time, RAMC, Midheaven and Ascendant. CalculateBody turns a UT Julian day into an
 * AstroTime and samples the body now and one day later. It reports the wrapped difference between
 * the two samples as daily speed. Ramc feeds both Midheaven and Ascendant. The only shared state
 * is a static lookup table.
 */
using CosineKitty;
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Ephemeris;

/// <summary>
/// Core ephemeris based on Astronomy Engine.
/// Uses geocentric apparent longitudes and returns WesternAstroPro domain points.
/// </summary>
public sealed class AstronomyEngineEphemeris
{
    public const string ProviderId = "astronomy_engine_mit_v1";

    /// <summary>
    /// A Planet with no entry here makes CalculateBody throw KeyNotFoundException from the
    /// dictionary indexer.
    /// </summary>
    private static readonly IReadOnlyDictionary<Planet, Body> BodyMap = new Dictionary<Planet, Body>
    {
        [Planet.Sun] = Body.Sun,
        [Planet.Moon] = Body.Moon,
        [Planet.Mercury] = Body.Mercury,
        [Planet.Venus] = Body.Venus,
        [Planet.Mars] = Body.Mars,
        [Planet.Jupiter] = Body.Jupiter,
        [Planet.Saturn] = Body.Saturn,
        [Planet.Uranus] = Body.Uranus,
        [Planet.Neptune] = Body.Neptune,
        [Planet.Pluto] = Body.Pluto,
    };

    public AstroPoint CalculateBody(double jdUt, Planet planet)
    {
        var time = TimeFromJd(jdUt);
        var tomorrow = time.AddDays(1.0);
        var body = BodyMap[planet];
        var current = GeocentricEcliptic(body, time);
        var next = GeocentricEcliptic(body, tomorrow);
        // Speed is in degrees per day; for example, 359.5 today and 0.3 tomorrow gives +0.8 rather
        // than -359.2.
        var speed = SignedDelta(next.Longitude, current.Longitude);

        return new AstroPoint(
            Key: planet.ToString(),
            Longitude: current.Longitude,
            Sign: AngleMath.SignOf(current.Longitude),
            DegreeInSign: AngleMath.DegreeInSign(current.Longitude),
            Latitude: current.Latitude,
            SpeedLongitude: speed,
            House: null);
    }

    public static double SiderealTimeHours(double jdUt)
    {
        return CosineKitty.Astronomy.SiderealTime(TimeFromJd(jdUt));
    }

    public static double Ramc(double jdUt, double longitudeEast)
    {
        // Hours times 15 gives degrees, so 6 h at 30° east yields 120°, and west longitudes wrap
        // into 0–360.
        return AngleMath.Normalize360(SiderealTimeHours(jdUt) * 15.0 + longitudeEast);
    }

    /// <summary>
    /// Ascendant from RAMC, geographic latitude and a fixed obliquity of the ecliptic.
    /// </summary>
    public static double Ascendant(double ramcDeg, double latitude)
    {
        var ramc = AngleMath.Normalize360(ramcDeg);
        var ramcRad = AngleMath.DegToRad(ramc);
        var latRad = AngleMath.DegToRad(latitude);
        var epsilonRad = AngleMath.DegToRad(AngleMath.Obliquity);

        // The result is one of two points where the ecliptic meets the horizon; its opposite point
        // is the other, and the checks below pick which one rises in the east.
        var lambdaRad = Math.Atan2(-Math.Cos(ramcRad), Math.Sin(ramcRad) * Math.Cos(epsilonRad) + Math.Tan(latRad) * Math.Sin(epsilonRad));
        var lambdaDeg = AngleMath.Normalize360(AngleMath.RadToDeg(lambdaRad));
        var antilambdaDeg = AngleMath.Normalize360(lambdaDeg + 180.0);
        // The eastern horizon's oblique ascension is RAMC plus 90°.
        var targetRa = AngleMath.Normalize360(ramc + 90.0);

        var solutionError = ObliqueAscensionError(lambdaDeg, latitude, epsilonRad, targetRa);
        var antisolutionError = ObliqueAscensionError(antilambdaDeg, latitude, epsilonRad, targetRa);
        // Both errors are null when |tan φ·tan δ| exceeds 1 for both candidates, which happens
        // near the poles.
        if (solutionError is null && antisolutionError is null)
        {
            // At the geographic poles or degenerate cases, prefer the eastern horizon in the semicircle above MC.
            var mc = Midheaven(ramc);
            var offset = AngleMath.Normalize360(lambdaDeg - mc);
            // Keeps lambda when it lies 0–180° ahead of the MC in zodiacal order.
            return offset is > 0 and < 180 ? lambdaDeg : antilambdaDeg;
        }
        // The smaller error wins, and a tie keeps lambda.
        return solutionError <= antisolutionError ? lambdaDeg : antilambdaDeg;
    }

    private static double? ObliqueAscensionError(double lambdaDeg, double latitude, double epsRad, double targetDeg)
    {
        var lambdaRad = AngleMath.DegToRad(lambdaDeg);
        var latRad = AngleMath.DegToRad(latitude);

        // Converts a point on the ecliptic (latitude 0) to right ascension and declination.
        var ra = AngleMath.RadToDeg(Math.Atan2(Math.Sin(lambdaRad) * Math.Cos(epsRad), Math.Cos(lambdaRad)));
        var dec = Math.Asin(Math.Sin(lambdaRad) * Math.Sin(epsRad));
        var cosArg = Math.Tan(latRad) * Math.Tan(dec);
        if (Math.Abs(cosArg) > 1.0)
        {
            return null;
        }

        // Oblique ascension is RA minus the ascensional difference. The error wraps to 0–180, so a
        // candidate of 350 against a target of 10 gives 20.
        var semiArc = AngleMath.RadToDeg(Math.Asin(cosArg));
        var candidateRa = AngleMath.Normalize360(ra - semiArc);
        return Math.Abs(AngleMath.Normalize360(candidateRa - targetDeg + 180.0) - 180.0);
    }

    public static double Midheaven(double ramcDeg)
    {
        var ramc = AngleMath.DegToRad(AngleMath.Normalize360(ramcDeg));
        var eps = AngleMath.DegToRad(AngleMath.Obliquity);
        // Applies tan λ = tan RAMC / cos ε, and atan2 keeps the quadrant, so RAMC 0 gives 0 and
        // RAMC 90 gives 90.
        return AngleMath.Normalize360(AngleMath.RadToDeg(Math.Atan2(Math.Sin(ramc) / Math.Cos(eps), Math.Cos(ramc))));
    }

    // -----------------------------------------------------------------
    // helpers
    // -----------------------------------------------------------------

    private static AstroTime TimeFromJd(double jdUt)
    {
        // AstroTime counts days from the J2000 epoch.
        return new AstroTime(jdUt - JulianDay.J2000Jd);
    }

    private static (double Longitude, double? Latitude) GeocentricEcliptic(Body body, AstroTime time)
    {
        // The Moon's ecliptic coordinates come directly from EclipticGeoMoon. Other bodies use an
        // aberration-corrected equatorial vector rotated to the ecliptic.
        if (body == Body.Moon)
        {
            var spherical = CosineKitty.Astronomy.EclipticGeoMoon(time);
            return (AngleMath.Normalize360(spherical.lon), spherical.lat);
        }

        var vector = CosineKitty.Astronomy.GeoVector(body, time, Aberration.Corrected);
        var ecliptic = CosineKitty.Astronomy.EquatorialToEcliptic(vector);
        return (AngleMath.Normalize360(ecliptic.elon), ecliptic.elat);
    }

    private static double SignedDelta(double next, double current)
    {
        // Maps the difference into (-180, 180], so motion across 0° Aries keeps its sign.
        var delta = AngleMath.Normalize360(next - current);
        if (delta > 180.0)
        {
            delta -= 360.0;
        }

        return delta;
    }
}
