/*
 * Holds house cusp longitudes, the house system used, and any warnings.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Charting;

public sealed record HouseResult(IReadOnlyList<double> CuspLongitudes, HouseSystem SystemUsed, IReadOnlyList<string> Warnings);
