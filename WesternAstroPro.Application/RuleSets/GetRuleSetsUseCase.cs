/*
 * Lists the rule sets the practitioner can choose: the built-in ones and the user-defined one,
 * in the catalog's order.
 */
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Application.RuleSets;

/// <summary>選択できる流派の一覧。</summary>
public sealed class GetRuleSetsUseCase(IRuleSetCatalog catalog)
{
    public IReadOnlyList<RuleSetDescriptor> Execute() => catalog.GetAll();
}
