/*
 * One rule set's calculation choices: zodiac, ayanamsa, house system, aspect orbs and whether
 * minor aspects count. Rule-set catalogs build it, and the user rule set is stored as JSON.
 */
namespace WesternAstroPro.Core.Domain;

/// <summary>流派（ルールセット）ごとの計算前提。</summary>
public sealed record WesternCalculationProfile(
    string RuleSetId,
    string DisplayName,
    ZodiacType Zodiac,
    string? AyanamsaRuleSetId = null,
    HouseSystem HouseSystem = HouseSystem.Placidus,
    AspectProfile AspectProfile = AspectProfile.ModernStandard,
    bool IncludeMinorAspects = false);
