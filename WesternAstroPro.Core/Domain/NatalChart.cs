/*
 * Stores one computed chart as an immutable record whose optional results stay null unless
 * supplied, and finds its points by key through a case-insensitive first-match search of Points.
 */
namespace WesternAstroPro.Core.Domain;

public sealed record NatalChart(
    string ChartId,
    string RulesetId,
    string RulesetName,
    BirthData Input,
    ChartSettings Settings,
    DateTimeOffset UtcDateTime,
    DateTimeOffset LocalDateTime,
    double JulianDayUt,
    IReadOnlyList<AstroPoint> Points,
    IReadOnlyList<HouseCusp> Houses,
    IReadOnlyList<Aspect> Aspects,
    IReadOnlyList<Dignity> Dignities,
    ChartBalance Balance,
    HouseSystem HouseSystemUsed,
    IReadOnlyList<string> Warnings,
    ForecastResult? Forecast = null,
    SynastryResult? Synastry = null,
    ProgressionResult? Progression = null,
    CompositeResult? Composite = null,
    SensitivePoints? Sensitive = null,
    SolarReturnResult? SolarReturn = null,
    IReadOnlyList<AstroPoint>? AdditionalPoints = null,
    MoonPhaseInfo? MoonPhase = null,
    LunarReturnResult? LunarReturn = null,
    SolarArcResult? SolarArc = null,
    ChartShape? Shape = null,
    HarmonicChart? Harmonic = null,
    RelocationResult? Relocation = null)
{
    /// <summary>
    /// Scans Points only, never AdditionalPoints; with duplicate keys the earliest entry wins, and
    /// no match returns null.
    /// </summary>
    public AstroPoint? Point(string key) => Points.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses the enum name as the key, so Planet.Sun finds a point keyed "Sun" or "sun".
    /// </summary>
    public AstroPoint? Point(Planet planet) => Point(planet.ToString());

    public AstroPoint? Sun => Point("Sun");
    public AstroPoint? Moon => Point("Moon");
    /// <summary>
    /// The angles use the short keys "Asc" and "MC".
    /// </summary>
    public AstroPoint? Ascendant => Point("Asc");
    public AstroPoint? Midheaven => Point("MC");
}

/// <summary>
/// Record equality compares these lists by reference, so equal contents in separate lists are
/// unequal.
/// </summary>
public sealed record ProgressionResult(
    DateOnly TargetDate,
    double AgeYears,
    IReadOnlyList<AstroPoint> ProgressedPoints,
    IReadOnlyList<Aspect> ProgressedToNatalAspects);
