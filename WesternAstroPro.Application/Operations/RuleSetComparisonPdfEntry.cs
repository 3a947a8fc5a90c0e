/*
 * One immutable row per rule set holds its angle, house, aspect and per-planet labels as display
 * text.
 */
using System.Collections.Generic;

namespace WesternAstroPro.Application.Operations;

public sealed record RuleSetComparisonPdfEntry(
    string RuleSetId,
    string DisplayName,
    string Category,
    string Description,
    string Asc,
    string Mc,
    string HouseSystemLabel,
    string AspectProfileLabel,
    IReadOnlyList<string> PlanetHouseLabels,
    string DifferenceMemo);
