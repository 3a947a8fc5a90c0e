/*
 * Computes twelve ecliptic cusp longitudes, in degrees, from a chart's ascendant, MC, latitude and
 * sidereal angle. Calculate is the only entry point: it derives the RAMC once, hands off to one
 * routine per system, and wraps the array with the system actually used and any warnings. Quadrant
 * systems compute houses 11, 12, 2 and 3 themselves and mirror them by 180 degrees into 5, 6, 8
 * and 9. A null result from them means the latitude defeats that system, and Porphyry is
 * substituted. HouseOf then maps a longitude onto the resulting array.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Core.Charting;

public static class HouseCalculator
{
    /// <summary>
    /// Fixed obliquity of the ecliptic in degrees, not varied with the chart date; 90 - Eps (about
    /// 66.56) is the polar-circle limit used by Koch, Regiomontanus and Campanus.
    /// </summary>
    private const double Eps = AngleMath.Obliquity;

    public static HouseResult Calculate(
        double jdUt,
        double latitude,
        double longitudeEast,
        double ascLongitude,
        double mcLongitude,
        HouseSystem system)
    {
        var warnings = new List<string>();
        // RAMC depends only on jdUt and the east longitude, which are otherwise unused here; it is
        // computed even for the systems that ignore it.
        var ramc = AstronomyEngineEphemeris.Ramc(jdUt, longitudeEast);

        switch (system)
        {
            case HouseSystem.WholeSign:
                return new HouseResult(WholeSign(ascLongitude), system, warnings);
            case HouseSystem.Equal:
                return new HouseResult(Equal(ascLongitude), system, warnings);
            case HouseSystem.Porphyry:
                return new HouseResult(Porphyry(ascLongitude, mcLongitude), system, warnings);
            case HouseSystem.Placidus:
            case HouseSystem.Topocentric:
                var placidus = Placidus(ramc, latitude, ascLongitude, mcLongitude);
                // Null means some intermediate point never crosses the horizon; the returned
                // system is switched to Porphyry so callers can tell which system the cusps really
                // follow.
                if (placidus is null)
                {
                    warnings.Add($"{WesternAstroGlossary.HouseSystemJa(system)}方式は高緯度のため算出不能。ポルピュリオス方式へ切替えました。");
                    return new HouseResult(Porphyry(ascLongitude, mcLongitude), HouseSystem.Porphyry, warnings);
                }
                // Topocentric has no routine of its own; it returns the Placidus cusps with an
                // added note.
                if (system == HouseSystem.Topocentric)
                {
                    warnings.Add("トポセントリック方式はプラシダス方式との近接性により近似計算しています（誤差は分角オーダー）。");
                }
                return new HouseResult(placidus, system, warnings);
            case HouseSystem.Koch:
                var koch = Koch(ramc, latitude, ascLongitude, mcLongitude);
                if (koch is null)
                {
                    warnings.Add($"{WesternAstroGlossary.HouseSystemJa(system)}方式は高緯度（北緯/南緯約66.56度以上）のため算出不能。ポルピュリオス方式へ切替えました。");
                    return new HouseResult(Porphyry(ascLongitude, mcLongitude), HouseSystem.Porphyry, warnings);
                }
                return new HouseResult(koch, system, warnings);
            case HouseSystem.Regiomontanus:
                var regio = Regiomontanus(ramc, latitude, ascLongitude, mcLongitude);
                if (regio is null)
                {
                    warnings.Add($"{WesternAstroGlossary.HouseSystemJa(system)}方式は高緯度（北緯/南緯約66.56度以上）のため算出不能。ポルピュリオス方式へ切替えました。");
                    return new HouseResult(Porphyry(ascLongitude, mcLongitude), HouseSystem.Porphyry, warnings);
                }
                return new HouseResult(regio, system, warnings);
            case HouseSystem.Campanus:
                var camp = Campanus(ramc, latitude, ascLongitude, mcLongitude);
                if (camp is null)
                {
                    warnings.Add($"{WesternAstroGlossary.HouseSystemJa(system)}方式は高緯度（北緯/南緯約66.56度以上）のため算出不能。ポルピュリオス方式へ切替えました。");
                    return new HouseResult(Porphyry(ascLongitude, mcLongitude), HouseSystem.Porphyry, warnings);
                }
                return new HouseResult(camp, system, warnings);
            // Unlike the fallbacks above, this keeps the requested system in the result while the
            // cusps are Porphyry's.
            default:
                warnings.Add("未対応のハウス方式のため、ポルピュリオス方式の近似値（参考値）を表示しています。");
                return new HouseResult(Porphyry(ascLongitude, mcLongitude), system, warnings);
        }
    }

    private static double[] WholeSign(double asc)
    {
        // Snaps the ascendant down to the start of its sign, e.g. 47.3 gives 30, so the cusps are
        // 30, 60, ..., 330, 0.
        var first = Math.Floor(AngleMath.Normalize360(asc) / 30.0) * 30.0;
        return Enumerable.Range(0, 12).Select(i => AngleMath.Normalize360(first + i * 30.0)).ToArray();
    }

    private static double[] Equal(double asc)
    {
        return Enumerable.Range(0, 12).Select(i => AngleMath.Normalize360(asc + i * 30.0)).ToArray();
    }

    /// <summary>
    /// Anchors the four angles at indices 0, 3, 6 and 9, then splits each quadrant into thirds; the
    /// anchors must be set before any FillTrisect call reads them.
    /// </summary>
    private static double[] Porphyry(double asc, double mc)
    {
        var cusps = new double[12];
        var ic = AngleMath.Normalize360(mc + 180.0);
        var desc = AngleMath.Normalize360(asc + 180.0);

        cusps[0] = asc;
        cusps[3] = ic;
        cusps[6] = desc;
        cusps[9] = mc;

        FillTrisect(cusps, 0, 3);
        FillTrisect(cusps, 3, 6);
        FillTrisect(cusps, 6, 9);
        FillTrisect(cusps, 9, 0);
        return cusps.Select(AngleMath.Normalize360).ToArray();
    }

    /// <summary>
    /// Trisects the forward arc from cusps[startIndex] to cusps[endIndex] and writes the next two
    /// slots, wrapping index 11 to 0; e.g. start 100 and end 190 give 130 and 160.
    /// </summary>
    private static void FillTrisect(double[] cusps, int startIndex, int endIndex)
    {
        var start = cusps[startIndex];
        // Normalizing the difference measures the arc in the direction of increasing longitude
        // even when it crosses 0, as in the quadrant from index 9 to index 0.
        var span = AngleMath.Normalize360(cusps[endIndex] - start);
        cusps[(startIndex + 1) % 12] = AngleMath.Normalize360(start + span / 3.0);
        cusps[(startIndex + 2) % 12] = AngleMath.Normalize360(start + span * 2.0 / 3.0);
    }

    private static double[]? Placidus(double ramc, double latitude, double asc, double mc)
    {
        var cusps = new double[12];
        cusps[0] = asc;
        cusps[9] = mc;
        cusps[3] = AngleMath.Normalize360(mc + 180.0);
        cusps[6] = AngleMath.Normalize360(asc + 180.0);

        // Each intermediate cusp is solved independently from the RAMC; the ascendant and MC
        // passed in are only copied into the angles, not used as starting points.
        var cusp11 = SolvePlacidus(ramc, latitude, PlacidusTarget.Cusp11);
        var cusp12 = SolvePlacidus(ramc, latitude, PlacidusTarget.Cusp12);
        var cusp2 = SolvePlacidus(ramc, latitude, PlacidusTarget.Cusp2);
        var cusp3 = SolvePlacidus(ramc, latitude, PlacidusTarget.Cusp3);

        // One unreachable cusp voids the whole set, so Calculate falls back for all twelve.
        if (cusp11 is null || cusp12 is null || cusp2 is null || cusp3 is null)
        {
            return null;
        }

        cusps[10] = cusp11.Value;
        cusps[11] = cusp12.Value;
        cusps[1] = cusp2.Value;
        cusps[2] = cusp3.Value;

        cusps[4] = AngleMath.Normalize360(cusp11.Value + 180.0);
        cusps[5] = AngleMath.Normalize360(cusp12.Value + 180.0);
        cusps[7] = AngleMath.Normalize360(cusp2.Value + 180.0);
        cusps[8] = AngleMath.Normalize360(cusp3.Value + 180.0);
        return cusps.Select(AngleMath.Normalize360).ToArray();
    }

    private enum PlacidusTarget
    {
        Cusp11,
        Cusp12,
        Cusp2,
        Cusp3,
    }

    /// <summary>
    /// Finds the cusp by fixed-point iteration on right ascension: convert the trial RA to an
    /// ecliptic longitude, take that point's declination and ascensional difference, then move the
    /// RA to the fraction of its semi-arc the target cusp requires. At latitude 0 the ascensional
    /// difference is 0, so Cusp11 settles at once on RAMC + 30.
    /// </summary>
    private static double? SolvePlacidus(double ramc, double latitude, PlacidusTarget target)
    {
        var latitudeRad = AngleMath.DegToRad(latitude);
        var epsilonRad = AngleMath.DegToRad(Eps);

        // Starting guesses are the equatorial positions the cusps would have with no ascensional
        // difference.
        double initial = target switch
        {
            PlacidusTarget.Cusp11 => ramc + 30.0,
            PlacidusTarget.Cusp12 => ramc + 60.0,
            PlacidusTarget.Cusp2 => ramc + 120.0,
            _ => ramc + 150.0,
        };

        var current = initial;
        var longitude = 0.0;
        for (var iteration = 0; iteration < 100; iteration++)
        {
            longitude = LongitudeFromRa(current, epsilonRad);
            var longitudeRad = AngleMath.DegToRad(longitude);
            var declination = Math.Asin(Math.Clamp(Math.Sin(longitudeRad) * Math.Sin(epsilonRad), -1.0, 1.0));
            var tanProd = Math.Tan(latitudeRad) * Math.Tan(declination);
            // When |tan(lat)·tan(dec)| exceeds 1, the point is circumpolar and has no semi-arc, so
            // the cusp is undefined.
            if (Math.Abs(tanProd) > 1.0)
            {
                return null;
            }

            var diurnal = AngleMath.RadToDeg(Math.Asin(tanProd));
            // Cusps 11 and 12 lie one and two thirds of the diurnal semi-arc (90 + ascensional
            // difference) east of the RAMC; cusps 2 and 3 are measured back from the lower
            // meridian by thirds of the nocturnal semi-arc (90 - ascensional difference).
            var candidate = target switch
            {
                PlacidusTarget.Cusp11 => ramc + (1.0 / 3.0) * (90.0 + diurnal),
                PlacidusTarget.Cusp12 => ramc + (2.0 / 3.0) * (90.0 + diurnal),
                PlacidusTarget.Cusp2 => ramc + 180.0 - (2.0 / 3.0) * (90.0 - diurnal),
                _ => ramc + 180.0 - (1.0 / 3.0) * (90.0 - diurnal),
            };

            // Wraps the step into a range around zero so a candidate that crosses 0/360 is not
            // read as a near-full-circle jump.
            var delta = AngleMath.Normalize360(candidate - current + 180.0) - 180.0;
            if (Math.Abs(delta) < 1e-9)
            {
                current = candidate;
                longitude = LongitudeFromRa(current, epsilonRad);
                break;
            }

            current = candidate;
        }

        // If 100 iterations pass without convergence, the longitude of the last trial RA is
        // returned rather than null.
        return AngleMath.Normalize360(longitude);
    }

    /// <summary>
    /// Koch shifts the RAMC by thirds of the MC degree's ascensional difference and evaluates the
    /// ascendant routine at the birth latitude for each cusp; at latitude 0 the shift is 0, and the
    /// four calls use RAMC -60, -30, +30 and +60.
    /// </summary>
    private static double[]? Koch(double ramc, double latitude, double asc, double mc)
    {
        // At or beyond 90 - Eps, the system is refused outright before any trigonometry.
        if (Math.Abs(latitude) >= 90.0 - Eps)
        {
            return null;
        }

        var latitudeRad = AngleMath.DegToRad(latitude);
        // Declination of the MC's ecliptic point, from sin(dec) = sin(eps)·sin(lambda).
        var mcDeclination = Math.Asin(Math.Clamp(Math.Sin(AngleMath.DegToRad(Eps)) * Math.Sin(AngleMath.DegToRad(mc)), -1.0, 1.0));
        var tanProd = Math.Tan(latitudeRad) * Math.Tan(mcDeclination);
        if (Math.Abs(tanProd) > 1.0)
        {
            return null;
        }

        // One third of the ascensional difference, the step added per house, not a cusp.
        var ascensionalStep = AngleMath.RadToDeg(Math.Asin(tanProd)) / 3.0;
        var cusps = new double[12];
        cusps[0] = asc;
        cusps[9] = mc;
        cusps[3] = AngleMath.Normalize360(mc + 180.0);
        cusps[6] = AngleMath.Normalize360(asc + 180.0);

        var house11 = AstronomyEngineEphemeris.Ascendant(ramc - 60.0 - 2.0 * ascensionalStep, latitude);
        var house12 = AstronomyEngineEphemeris.Ascendant(ramc - 30.0 - ascensionalStep, latitude);
        var house2 = AstronomyEngineEphemeris.Ascendant(ramc + 30.0 + ascensionalStep, latitude);
        var house3 = AstronomyEngineEphemeris.Ascendant(ramc + 60.0 + 2.0 * ascensionalStep, latitude);

        cusps[10] = house11;
        cusps[11] = house12;
        cusps[1] = house2;
        cusps[2] = house3;

        cusps[4] = AngleMath.Normalize360(house11 + 180.0);
        cusps[5] = AngleMath.Normalize360(house12 + 180.0);
        cusps[7] = AngleMath.Normalize360(house2 + 180.0);
        cusps[8] = AngleMath.Normalize360(house3 + 180.0);
        return cusps.Select(AngleMath.Normalize360).ToArray();
    }

    /// <summary>
    /// Each intermediate cusp is the ascendant for the RAMC shifted by 30 or 60 degrees, computed
    /// at a reduced pole height instead of the birth latitude.
    /// </summary>
    private static double[]? Regiomontanus(double ramc, double latitude, double asc, double mc)
    {
        if (Math.Abs(latitude) >= 90.0 - Eps)
        {
            return null;
        }

        var cusps = new double[12];
        cusps[0] = asc;
        cusps[9] = mc;
        cusps[3] = AngleMath.Normalize360(mc + 180.0);
        cusps[6] = AngleMath.Normalize360(asc + 180.0);

        // Pole heights: tan(pole) equals tan(lat) times 0.5 for houses 11 and 3, and times cos 30
        // for houses 12 and 2; at latitude 0 both are 0.
        var tanLat = Math.Tan(AngleMath.DegToRad(latitude));
        var latitude11 = AngleMath.RadToDeg(Math.Atan(tanLat * 0.5));
        var latitude12 = AngleMath.RadToDeg(Math.Atan(tanLat * Math.Cos(AngleMath.DegToRad(30.0))));

        var house11 = AstronomyEngineEphemeris.Ascendant(ramc - 60.0, latitude11);
        var house12 = AstronomyEngineEphemeris.Ascendant(ramc - 30.0, latitude12);
        var house2 = AstronomyEngineEphemeris.Ascendant(ramc + 30.0, latitude12);
        var house3 = AstronomyEngineEphemeris.Ascendant(ramc + 60.0, latitude11);

        cusps[10] = house11;
        cusps[11] = house12;
        cusps[1] = house2;
        cusps[2] = house3;

        cusps[4] = AngleMath.Normalize360(house11 + 180.0);
        cusps[5] = AngleMath.Normalize360(house12 + 180.0);
        cusps[7] = AngleMath.Normalize360(house2 + 180.0);
        cusps[8] = AngleMath.Normalize360(house3 + 180.0);
        return cusps.Select(AngleMath.Normalize360).ToArray();
    }

    /// <summary>
    /// Campanus varies both the RAMC offset and the pole height with latitude; at latitude 0 the
    /// offsets are atan(sqrt 3) = 60 and atan(1/sqrt 3) = 30, with pole heights 0, matching
    /// Regiomontanus there.
    /// </summary>
    private static double[]? Campanus(double ramc, double latitude, double asc, double mc)
    {
        if (Math.Abs(latitude) >= 90.0 - Eps)
        {
            return null;
        }

        var cusps = new double[12];
        cusps[0] = asc;
        cusps[9] = mc;
        cusps[3] = AngleMath.Normalize360(mc + 180.0);
        cusps[6] = AngleMath.Normalize360(asc + 180.0);

        var latitudeRad = AngleMath.DegToRad(latitude);
        // Pole heights come from sin(pole) = sin(lat)/2 for houses 11 and 3, and from
        // sin(lat)·sqrt(3)/2 for houses 12 and 2.
        var latitude11 = AngleMath.RadToDeg(Math.Asin(Math.Sin(latitudeRad) / 2.0));
        var latitude12 = AngleMath.RadToDeg(Math.Asin(Math.Sqrt(3.0) / 2.0 * Math.Sin(latitudeRad)));
        var cosLatitude = Math.Cos(latitudeRad);
        // Dividing by cos(lat) widens both offsets as latitude grows; the polar check above keeps
        // cos(lat) away from 0.
        var raOffset11 = AngleMath.RadToDeg(Math.Atan(Math.Sqrt(3.0) / cosLatitude));
        var raOffset12 = AngleMath.RadToDeg(Math.Atan((1.0 / Math.Sqrt(3.0)) / cosLatitude));

        var house11 = AstronomyEngineEphemeris.Ascendant(ramc - raOffset11, latitude11);
        var house12 = AstronomyEngineEphemeris.Ascendant(ramc - raOffset12, latitude12);
        var house2 = AstronomyEngineEphemeris.Ascendant(ramc + raOffset12, latitude12);
        var house3 = AstronomyEngineEphemeris.Ascendant(ramc + raOffset11, latitude11);

        cusps[10] = house11;
        cusps[11] = house12;
        cusps[1] = house2;
        cusps[2] = house3;

        cusps[4] = AngleMath.Normalize360(house11 + 180.0);
        cusps[5] = AngleMath.Normalize360(house12 + 180.0);
        cusps[7] = AngleMath.Normalize360(house2 + 180.0);
        cusps[8] = AngleMath.Normalize360(house3 + 180.0);
        return cusps.Select(AngleMath.Normalize360).ToArray();
    }

    /// <summary>
    /// Ecliptic longitude of the point on the ecliptic with right ascension alphaDeg, from
    /// tan(lambda) = tan(alpha)/cos(eps); Atan2 keeps the quadrant, so alpha 90 gives 90 and alpha
    /// 180 gives 180.
    /// </summary>
    private static double LongitudeFromRa(double alphaDeg, double epsRad)
    {
        var alphaRad = AngleMath.DegToRad(AngleMath.Normalize360(alphaDeg));
        return AngleMath.Normalize360(AngleMath.RadToDeg(Math.Atan2(Math.Sin(alphaRad), Math.Cos(alphaRad) * Math.Cos(epsRad))));
    }

    /// <summary>
    /// Returns a 1-based house number: house n holds longitudes from cusps[n-1] inclusive up to the
    /// next cusp exclusive, measured forward across 0. With cusps 30, 60, ..., 0, longitude 45
    /// falls in house 1, and longitude 10 falls in house 12 (start 0, span 30). Expects at least
    /// twelve cusps.
    /// </summary>
    public static int HouseOf(double longitude, IReadOnlyList<double> cusps)
    {
        var normalized = AngleMath.Normalize360(longitude);
        for (var index = 0; index < 12; index++)
        {
            var start = AngleMath.Normalize360(cusps[index]);
            var span = AngleMath.Normalize360(AngleMath.Normalize360(cusps[(index + 1) % 12]) - start);
            if (AngleMath.Normalize360(normalized - start) < span || span == 0.0)
            {
                return index + 1;
            }
        }

        return 1;
    }
}
