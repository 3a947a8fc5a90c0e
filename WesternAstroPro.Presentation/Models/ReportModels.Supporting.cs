/*
 * Defines immutable positional records, one per report table row or chart bar; as records they
 * compare by value, and nearly every field is preformatted text.
 */
namespace WesternAstroPro.Presentation.Models;

public sealed record PlanetRow(string Planet, string Sign, string Degree, string House, string Motion, string Dignity);

public sealed record HouseRow(string House, string Sign, string Degree, string System);

public sealed record AspectRow(
    string PointA,
    string Aspect,
    string PointB,
    string Orb,
    string Strength,
    bool IsMajor,
    bool IsHard);

public sealed record DignityRow(string Planet, string Sign, string State, string Score, string Note);

/// <summary>
/// Unlike the row records, Count and Ratio stay numeric, while Accent is a string.
/// </summary>
public sealed record BalanceBar(string Label, int Count, double Ratio, string Accent);

public sealed record ForecastRow(string Date, string Transit, string Aspect, string Natal, string Theme, string Intensity);
