namespace WesternAstroPro.Core.Domain;

/// <summary>
/// Pattern and hemisphere distribution profile of a chart.
/// </summary>
public sealed record ChartShape(
    string Pattern,
    string PatternNote,
    int AbovePlanets,
    int BelowPlanets,
    int EastPlanets,
    int WestPlanets,
    string HemisphereNote);

/// <summary>
/// A chart expressed in the harmonic sense.
/// </summary>
/// <param name="Harmonic">The requested harmonic number.</param>
public sealed record HarmonicChart(
    int Harmonic,
    IReadOnlyList<AstroPoint> Points,
    IReadOnlyList<Aspect> Aspects);

/// <summary>
/// Planetary positions and houses recalculated for another geographic location.
/// </summary>
public sealed record RelocationResult(
    string LocationName,
    double Latitude,
    double Longitude,
    IReadOnlyList<AstroPoint> Points,
    IReadOnlyList<HouseCusp> Houses,
    HouseSystem HouseSystemUsed);
