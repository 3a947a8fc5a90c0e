/*
 * Carries the options each chart calculation reads; constructing it with no arguments gives
 * tropical zodiac, Placidus houses, the modern default aspect profile, no orb overrides, no minor
 * aspects and professional report depth.
 */
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;

/// <summary>
/// Immutable configuration bag governing every calculation.
/// </summary>
public sealed record ChartSettings(
    ZodiacType Zodiac = ZodiacType.Tropical,
    string? Ayanamsa = null,
    HouseSystem HouseSystem = HouseSystem.Placidus,
    AspectProfile AspectProfile = AspectProfile.ModernStandard,
    IReadOnlyDictionary<AspectType, double>? OrbOverrides = null,
    bool IncludeMinorAspects = false,
    ReportDepth ReportDepth = ReportDepth.Professional)
{
    /// <summary>
    /// A single shared instance built from those parameter defaults.
    /// </summary>
    public static ChartSettings Default { get; } = new();
}
