/*
 * The chart calculation entry the application and its exporters depend on.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Services;

public interface IWesternAstroCalculationEngine
{
    NatalChart Calculate(ChartCalculationRequest request);

    IReadOnlyList<ThemeYearSnapshot> BuildThemeYearSnapshots(NatalChart chart, IReadOnlyList<int> years);
}
