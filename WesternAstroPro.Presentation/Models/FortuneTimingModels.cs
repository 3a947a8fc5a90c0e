/*
 * Each type is a positional record whose members are display strings, apart from the integer
 * values of curve points and scores and two boolean flags.
 */
namespace WesternAstroPro.Presentation.Models;

/// <summary>
/// Nothing here keeps IsCurrent to a single point of a curve.
/// </summary>
public sealed record FortuneCurvePoint(string Label, int Value, bool IsCurrent);

/// <summary>
/// IsHard is set on its own, not derived from the Aspect text.
/// </summary>
public sealed record TransitCalendarRow(
    string ExactDate,
    string Transit,
    string Aspect,
    string Natal,
    string Window,
    string Orb,
    string Theme,
    bool IsHard);

public sealed record ProgressionRow(string Progressed, string Aspect, string Natal, string Orb);

public sealed record SolarArcRow(string Directed, string Aspect, string Natal, string Orb);

public sealed record SynastryRow(
    string PointA,
    string Aspect,
    string PointB,
    string Orb,
    string Category,
    string Note);

public sealed record HouseOverlayRow(string Point, string Sign, string Degree, string House);

public sealed record CompatibilityScore(string Label, int Value);
