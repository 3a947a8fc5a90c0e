/*
 * Builds a complete natal chart from one request. It validates the birth place and time zone,
 * converts the local birth time to UTC and a Julian day, then places every planet plus Asc and MC
 * into houses with the configured ayanamsa shift applied. That placement routine is shared by the
 * natal chart, the partner chart, relocation and the solar and lunar returns, and all of them
 * append to one warnings list. Each optional section runs only when the request carries its
 * sub-request, and it reuses the natal points and Julian day computed first. Theme-year snapshots
 * are built separately from a chart that is already finished.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Core.Services;

public sealed class WesternAstroCalculationEngine : IWesternAstroCalculationEngine
{
    /// <summary>
    /// One ephemeris instance serves every query in the engine, including forecasts, progressions
    /// and both kinds of return.
    /// </summary>
    private readonly AstronomyEngineEphemeris _ephemeris = new();

    /// <summary>
    /// Holds every value of Planet. It is both the set of bodies to compute and the name filter
    /// that separates planet points from Asc, MC and other keys.
    /// </summary>
    private static readonly Planet[] DefaultPlanets = Enum.GetValues<Planet>();

    /// <summary>
    /// RAMC から算出するハウス法。
    /// </summary>
    private static readonly HouseSystem[] RamcDependentHouseSystems =
    [
        HouseSystem.Placidus,
        HouseSystem.Topocentric,
        HouseSystem.Koch,
        HouseSystem.Regiomontanus,
        HouseSystem.Campanus,
    ];

    /// <summary>
    /// Validation runs before any computation, so a missing time zone or coordinate throws
    /// ArgumentException and no partial chart is built. Each optional section stays null unless its
    /// request field is set.
    /// </summary>
    public NatalChart Calculate(ChartCalculationRequest request)
    {
        var birth = request.Birth;
        var s = request.Settings;
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(birth.TimeZoneId))
            throw new ArgumentException("出生地のタイムゾーン（TimeZoneId）が必要です。");
        if (birth.Latitude is null || birth.Longitude is null)
            throw new ArgumentException("出生地の緯度・経度が必要です。");
        if (request.PartnerBirth is { } pb && (string.IsNullOrWhiteSpace(pb.TimeZoneId) || pb.Latitude is null || pb.Longitude is null))
            throw new ArgumentException("相性相手の出生地のタイムゾーン・緯度・経度が必要です。");

        // The chart is still computed when the time is unknown, at local noon as set in
        // ComputeChartParts, so the angles, houses and Moon are only approximate.
        if (!birth.TimeKnown)
            warnings.Add("出生時刻不明のため、ASC/MC/ハウス/月の度数は参考値です。");

        var (points, cusps, systemUsed, utc, local, jdUt) =
            ComputeChartParts(birth, s, warnings);

        // Keeps only the points whose key equals a Planet enum name, so Asc and MC are left out of
        // aspects, dignities and element balance.
        var planetsOnly = points.Where(p => DefaultPlanets.Any(d => d.ToString() == p.Key)).ToList();
        var aspects = AspectDetector.Detect(planetsOnly, s);
        var dignities = DignityCalculator.Calculate(planetsOnly);
        var balance = ComputeBalance(planetsOnly);
        // Sensitive points and chart shape take the full list, so Asc and MC count there.
        var sensitive = SensitivePointsCalculator.Calculate(points);

        // Uses the natal cusps for house numbers. The null-forgiving coordinate reads rely on the
        // check at the top.
        var additionalPoints = ComputeAdditionalPoints(jdUt, birth.Latitude!.Value, birth.Longitude!.Value, cusps, s);
        var shape = ChartShapeCalculator.Calculate(points);
        var harmonic = request.Harmonic is { } h ? HarmonicCalculator.Calculate(points, h, s) : null;

        RelocationResult? relocation = null;
        if (request.Relocation is { } reloc)
        {
            // Relocation keeps the birth moment (the same Julian day) and only swaps the
            // coordinates. Planet longitudes therefore match the natal chart, while the angles,
            // cusps and house placements change.
            var (rPoints, rCusps, rSystem) = BuildPlacedPoints(jdUt, reloc.Latitude, reloc.Longitude, s, warnings);
            relocation = new RelocationResult(
                string.IsNullOrWhiteSpace(reloc.LocationName) ? "移動先" : reloc.LocationName,
                reloc.Latitude, reloc.Longitude, rPoints, rCusps, rSystem);
        }

        ForecastResult? forecast = null;
        if (request.Forecast is { } fq)
            forecast = ForecastCalculator.Calculate(_ephemeris, points, fq, s);

        SynastryResult? synastry = null;
        CompositeResult? composite = null;
        if (request.PartnerBirth is { } partner)
        {
            if (!partner.TimeKnown)
                warnings.Add("相性相手の出生時刻不明のため、ASC/MC/ハウスは参考値です。");

            // Only the partner's points and cusps are kept, and any warnings from its placement go
            // into the shared list.
            var (pPoints, pCusps, _, _, _, _) = ComputeChartParts(partner, s, warnings);
            synastry = SynastryCalculator.Calculate(
                birth.Name, partner.Name, points, pPoints, cusps, pCusps, s);
            composite = CompositeCalculator.Calculate(
                birth.Name, partner.Name, points, pPoints, s);
        }

        ProgressionResult? progression = null;
        if (request.Progression is { } pq)
        {
            // The natal date comes from the local calendar fields of the birth data, not from the
            // UTC instant, so a birth near midnight keeps its local date.
            var natalDate = new DateOnly(birth.Year, birth.Month, birth.Day);
            progression = ProgressionCalculator.Calculate(_ephemeris, jdUt, natalDate, points, pq, s);
        }

        SolarArcResult? solarArc = null;
        if (request.SolarArc is { } sq)
        {
            var birthDate = new DateOnly(birth.Year, birth.Month, birth.Day);
            solarArc = SolarArcCalculator.Calculate(_ephemeris, jdUt, birthDate, points, sq.TargetDate, s);
        }

        SolarReturnResult? solarReturn = null;
        if (request.SolarReturn is { } srq)
            solarReturn = ComputeSolarReturn(birth, s, points, srq, warnings);

        LunarReturnResult? lunarReturn = null;
        if (request.LunarReturn is { } lrq)
            lunarReturn = ComputeLunarReturn(birth, s, points, lrq, warnings);

        MoonPhaseInfo? moonPhase = null;
        // Both lookups are by key, and the phase is computed only when both Sun and Moon are
        // present; otherwise MoonPhase stays null.
        var sun = points.FirstOrDefault(p => p.Key == "Sun");
        var moon = points.FirstOrDefault(p => p.Key == "Moon");
        if (sun is not null && moon is not null)
            moonPhase = MoonPhaseCalculator.Phase(sun.Longitude, moon.Longitude);

        // A new GUID is made on every call, so two calculations of the same input never share an
        // Id.
        return new NatalChart(
            ChartId: Guid.NewGuid().ToString(),
            RulesetId: request.RulesetId,
            RulesetName: request.RulesetName,
            Input: birth,
            Settings: s,
            UtcDateTime: utc,
            LocalDateTime: local,
            JulianDayUt: jdUt,
            Points: points,
            Houses: cusps,
            Aspects: aspects,
            Dignities: dignities,
            Balance: balance,
            HouseSystemUsed: systemUsed,
            Warnings: warnings,
            Forecast: forecast,
            Synastry: synastry,
            Progression: progression,
            Composite: composite,
            Sensitive: sensitive,
            SolarReturn: solarReturn,
            AdditionalPoints: additionalPoints,
            MoonPhase: moonPhase,
            LunarReturn: lunarReturn,
            SolarArc: solarArc,
            Shape: shape,
            Harmonic: harmonic,
            Relocation: relocation);
    }

    /// <summary>
    /// Each year is computed on its own from the chart's stored input and settings. Output follows
    /// the order of the input list, and a duplicated year gives a duplicated snapshot.
    /// </summary>
    public IReadOnlyList<ThemeYearSnapshot> BuildThemeYearSnapshots(
        NatalChart chart,
        IReadOnlyList<int> years)
    {
        return years
            .Select(y => ThemeYearSnapshotCalculator.Compute(_ephemeris, chart.Settings, chart.Input, y))
            .ToList();
    }

    private LunarReturnResult? ComputeLunarReturn(
        BirthData birth,
        ChartSettings settings,
        IReadOnlyList<AstroPoint> natalPoints,
        LunarReturnRequest req,
        List<string> warnings)
    {
        var natalMoon = natalPoints.FirstOrDefault(p => p.Key == "Moon");
        // Without a natal Moon there is nothing to return to, so the whole section is null.
        if (natalMoon is null) return null;

        // Coordinates, time zone and place name each fall back to the birth data when the request
        // leaves them empty. The place name falls back to a fixed default when both are blank.
        var lat = req.Latitude ?? birth.Latitude!.Value;
        var lon = req.Longitude ?? birth.Longitude!.Value;
        var tz = string.IsNullOrWhiteSpace(req.TimeZoneId) ? birth.TimeZoneId : req.TimeZoneId;
        var location = string.IsNullOrWhiteSpace(req.LocationName)
            ? (string.IsNullOrWhiteSpace(birth.LocationName) ? "出生地" : birth.LocationName!)
            : req.LocationName!;

        // The month is clamped, so 0 becomes 1 and 13 becomes 12. The search starts at 00:00 UTC
        // on the 15th, the middle of that month.
        var month = Math.Clamp(req.Month, 1, 12);
        var approxJd = JulianDay.FromUtc(new DateTimeOffset(new DateTime(req.Year, month, 15, 0, 0, 0, DateTimeKind.Utc)));

        // The solver gets a function that returns the shifted Moon longitude for any Julian day,
        // plus the natal Moon longitude, and finds the return moment near the starting guess.
        // Resolve is called here without the warnings list, so the repeated evaluations add no
        // messages.
        var retJd = SolarReturnSolver.FindReturnJd(
            jd => AyanamsaCalculator.ShiftLongitude(
                _ephemeris.CalculateBody(jd, Planet.Moon).Longitude,
                AyanamsaCalculator.Resolve(settings, jd)),
            natalMoon.Longitude, approxJd);

        var utc = JulianDay.ToUtc(retJd);
        var (points, cusps, systemUsed) = BuildPlacedPoints(retJd, lat, lon, settings, warnings);

        var planetsOnly = points.Where(p => DefaultPlanets.Any(d => d.ToString() == p.Key)).ToList();
        var aspects = AspectDetector.Detect(planetsOnly, settings);

        DateTimeOffset local;
        // If the time zone cannot be resolved or converted, the local time falls back to the UTC
        // instant instead of aborting the return.
        try { local = TimeZoneInfo.ConvertTime(utc, LocalTimeConverter.ResolveTimeZone(tz)); }
        catch { local = utc; }

        return new LunarReturnResult(req.Year, month, utc, local, location, points, cusps, aspects, systemUsed);
    }

    private List<AstroPoint> ComputeAdditionalPoints(
        double jdUt, double latitude, double longitude, IReadOnlyList<HouseCusp> houses, ChartSettings settings)
    {
        var ayanamsaDeg = AyanamsaCalculator.Resolve(settings, jdUt);
        var ramc = AstronomyEngineEphemeris.Ramc(jdUt, longitude);
        var cusps = houses.Select(h => h.Longitude).ToList();
        var list = new List<AstroPoint>();

        // Takes a tropical longitude, shifts it by the chart's ayanamsa, and records the sign,
        // degree in sign and house of the result.
        void Add(string key, double tropicalLon, double? speed)
        {
            var sidLon = AyanamsaCalculator.ShiftLongitude(tropicalLon, ayanamsaDeg);
            // A house number is set only when exactly 12 cusps exist; otherwise House is null.
            int? house = cusps.Count == 12 ? HouseCalculator.HouseOf(sidLon, cusps) : null;
            list.Add(new AstroPoint(key, sidLon, AngleMath.SignOf(sidLon), AngleMath.DegreeInSign(sidLon), null, speed, house));
        }

        var nn = AdditionalPointsMath.MeanNorthNode(jdUt);
        // The speeds are fixed constants, not values from the ephemeris. The South Node sits
        // opposite the North Node after normalization: a node at 350 gives 170.
        Add("NorthNode", nn, -0.0529);
        Add("SouthNode", AngleMath.Normalize360(nn + 180), -0.0529);
        Add("Lilith", AdditionalPointsMath.MeanLilith(jdUt), 0.111);
        // Vertex receives the Ascendant routine as a delegate, together with RAMC and geographic
        // latitude, and it has no speed.
        Add("Vertex", AdditionalPointsMath.Vertex(AstronomyEngineEphemeris.Ascendant, ramc, latitude), null);
        return list;
    }

    private SolarReturnResult? ComputeSolarReturn(
        BirthData birth,
        ChartSettings settings,
        IReadOnlyList<AstroPoint> natalPoints,
        SolarReturnRequest req,
        List<string> warnings)
    {
        var natalSun = natalPoints.FirstOrDefault(p => p.Key == "Sun");
        if (natalSun is null) return null;

        var lat = req.Latitude ?? birth.Latitude!.Value;
        var lon = req.Longitude ?? birth.Longitude!.Value;
        var tz = string.IsNullOrWhiteSpace(req.TimeZoneId) ? birth.TimeZoneId : req.TimeZoneId;
        var location = string.IsNullOrWhiteSpace(req.LocationName)
            ? (string.IsNullOrWhiteSpace(birth.LocationName) ? "出生地" : birth.LocationName!)
            : req.LocationName!;

        // Clamping the day keeps leap-day births valid: a birth on the 29th of February with a
        // non-leap target year uses day 28. The starting guess is noon UTC on that day.
        var day = Math.Min(birth.Day, DateTime.DaysInMonth(req.Year, birth.Month));
        var approxJd = JulianDay.FromUtc(new DateTimeOffset(new DateTime(req.Year, birth.Month, day, 12, 0, 0, DateTimeKind.Utc)));

        // Same solver as the lunar return, here tracking the shifted Sun longitude until it
        // matches the natal Sun.
        var retJd = SolarReturnSolver.FindReturnJd(
            jd => AyanamsaCalculator.ShiftLongitude(
                _ephemeris.CalculateBody(jd, Planet.Sun).Longitude,
                AyanamsaCalculator.Resolve(settings, jd)),
            natalSun.Longitude, approxJd);

        var utc = JulianDay.ToUtc(retJd);
        var (points, cusps, systemUsed) = BuildPlacedPoints(retJd, lat, lon, settings, warnings);
        var planetsOnly = points.Where(p => DefaultPlanets.Any(d => d.ToString() == p.Key)).ToList();
        var aspects = AspectDetector.Detect(planetsOnly, settings);

        DateTimeOffset local;
        try
        {
            var tzInfo = LocalTimeConverter.ResolveTimeZone(tz);
            local = TimeZoneInfo.ConvertTime(utc, tzInfo);
        }
        catch { local = utc; }

        return new SolarReturnResult(req.Year, utc, local, location, points, cusps, aspects, systemUsed);
    }

    private (IReadOnlyList<AstroPoint> Points, IReadOnlyList<HouseCusp> Cusps, HouseSystem SystemUsed, DateTimeOffset Utc, DateTimeOffset Local, double JulianDay)
        ComputeChartParts(BirthData birth, ChartSettings s, List<string> warnings)
    {
        // A missing hour defaults to 12 and a missing minute to 0, giving the noon chart that the
        // unknown-time warning refers to.
        var hour = birth.Hour ?? 12;
        var minute = birth.Minute ?? 0;

        var conv = LocalTimeConverter.ToUtc(
            birth.Year, birth.Month, birth.Day,
            hour, minute, birth.Second,
            birth.TimeZoneId, birth.Fold);

        // The converter returns both the UTC and local instants, and only the UTC one feeds the
        // Julian day.
        var jd = JulianDay.FromUtc(conv.UtcDateTime);

        var (list, houses, system) = BuildPlacedPoints(jd, birth.Latitude!.Value, birth.Longitude!.Value, s, warnings);

        return (list, houses, system, conv.UtcDateTime, conv.LocalDateTime, jd);
    }

    private (IReadOnlyList<AstroPoint> Points, IReadOnlyList<HouseCusp> Cusps, HouseSystem SystemUsed)
        BuildPlacedPoints(double jdUt, double latitude, double longitude, ChartSettings settings, List<string> warnings)
    {
        // The ayanamsa is resolved once per placement with the warnings list, so its messages come
        // from here and not from the return solvers.
        var ayanamsaDeg = AyanamsaCalculator.Resolve(settings, jdUt, warnings);

        // Each body from the ephemeris is shifted by the ayanamsa before placement, so this list
        // holds shifted longitudes.
        var shiftedBodies = DefaultPlanets.Select(p => _ephemeris.CalculateBody(jdUt, p))
            .Select(p => AyanamsaCalculator.Shift(p, ayanamsaDeg)).ToList();

        // RAMC depends only on geographic longitude; the Ascendant also needs latitude.
        var ramc = AstronomyEngineEphemeris.Ramc(jdUt, longitude);
        var tropicalAsc = AstronomyEngineEphemeris.Ascendant(ramc, latitude);
        var tropicalMc = AstronomyEngineEphemeris.Midheaven(ramc);
        var sidAsc = AyanamsaCalculator.ShiftLongitude(tropicalAsc, ayanamsaDeg);
        var sidMc = AyanamsaCalculator.ShiftLongitude(tropicalMc, ayanamsaDeg);

        HouseResult houseResult;
        List<double> cusps;
        // RAMC-based systems build their cusps from tropical angles and then shift the cusps. The
        // other systems receive angles that are already shifted, and their cusps are used
        // unchanged. Mixing the two paths would apply the ayanamsa twice or not at all.
        if (RamcDependentHouseSystems.Contains(settings.HouseSystem))
        {
            houseResult = HouseCalculator.Calculate(
                jdUt, latitude, longitude, tropicalAsc, tropicalMc, settings.HouseSystem);
            cusps = houseResult.CuspLongitudes
                .Select(lon => AyanamsaCalculator.ShiftLongitude(lon, ayanamsaDeg))
                .ToList();
        }
        else
        {
            houseResult = HouseCalculator.Calculate(
                jdUt, latitude, longitude, sidAsc, sidMc, settings.HouseSystem);
            cusps = houseResult.CuspLongitudes.ToList();
        }
        // This method runs for the natal, partner, relocation and return charts, so a house
        // warning is added only if it is not already in the list.
        foreach (var w in houseResult.Warnings)
            if (!warnings.Contains(w)) warnings.Add(w);

        // Cusps are numbered from 1 in list order and tagged with houseResult.SystemUsed rather
        // than the requested setting.
        var cuspEntries = cusps.Select((lon, i) => new HouseCusp(
            i + 1, lon, AngleMath.SignOf(lon), AngleMath.DegreeInSign(lon), houseResult.SystemUsed)).ToList();

        var list = shiftedBodies.Select(p => p with
        {
            House = HouseCalculator.HouseOf(p.Longitude, cusps),
        }).ToList();

        // Asc and MC are appended after the planets with fixed houses 1 and 10 instead of being
        // looked up against the cusps.
        list.Add(new AstroPoint("Asc", sidAsc, AngleMath.SignOf(sidAsc), AngleMath.DegreeInSign(sidAsc), House: 1));
        list.Add(new AstroPoint("MC", sidMc, AngleMath.SignOf(sidMc), AngleMath.DegreeInSign(sidMc), House: 10));

        return (list, cuspEntries, houseResult.SystemUsed);
    }

    private static ChartBalance ComputeBalance(IReadOnlyList<AstroPoint> planets)
    {
        // Every element and modality starts at 0, so categories with no planets still appear and
        // an increment never meets a missing key. Each dictionary's counts sum to the number of
        // planets passed in.
        var elements = Enum.GetValues<Element>().ToDictionary(e => e, _ => 0);
        var modalities = Enum.GetValues<Modality>().ToDictionary(m => m, _ => 0);

        foreach (var p in planets)
        {
            elements[WesternAstroGlossary.ElementOf(p.Sign)]++;
            modalities[WesternAstroGlossary.ModalityOf(p.Sign)]++;
        }

        return new ChartBalance(elements, modalities);
    }
}
