/*
 * Immutable records whose fields are all preformatted strings, handed straight to the display.
 * SolarReturnReport bundles a header and a summary with read-only lists of planet rows and aspect
 * rows.
 */
namespace WesternAstroPro.Presentation.Models;

public sealed record MidpointRow(string Pair, string Sign, string Degree);

public sealed record MidpointPictureRow(string Planet, string Pair, string Orb);

public sealed record AdditionalPointRow(
    string Planet,
    string Sign,
    string Degree,
    string House,
    string Note);

public sealed record SolarReturnPlanetRow(
    string Planet,
    string Sign,
    string Degree,
    string House);

/// <summary>
/// Being records, two reports are equal only when they hold the same list instances, not merely
/// lists with equal contents.
/// </summary>
public sealed record SolarReturnReport(
    string Header,
    string Summary,
    IReadOnlyList<SolarReturnPlanetRow> Planets,
    IReadOnlyList<AspectRow> Aspects);
