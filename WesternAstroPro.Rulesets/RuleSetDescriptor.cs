using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Rulesets;

/// <summary>公開流派の一覧用記述子。</summary>
public sealed record RuleSetDescriptor(
    string RuleSetId,
    string DisplayName,
    string Category,
    bool Editable,
    string Description,
    WesternCalculationProfile Profile);
