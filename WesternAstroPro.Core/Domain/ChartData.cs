/*
 * Holds house cusps, essential dignities with their score, and element and modality counts as
 * values that were already worked out; these records do no calculation.
 */
namespace WesternAstroPro.Core.Domain;

public sealed record HouseCusp(int House, double Longitude, ZodiacSign Sign, double DegreeInSign, HouseSystem System);

public sealed record Dignity(
    string Point,
    ZodiacSign Sign,
    string Domicile,
    string Exaltation,
    string Detriment,
    string Fall,
    Element Triplicity,
    int Score,
    string Note);

public sealed record ChartBalance(
    IReadOnlyDictionary<Element, int> Elements,
    IReadOnlyDictionary<Modality, int> Modalities);
