/*
 * Read access to the rule-set list and lookup by exact id.
 */
namespace WesternAstroPro.Rulesets;

/// <summary>公開流派カタログの抽象化。</summary>
public interface IRuleSetCatalog
{
    IReadOnlyList<RuleSetDescriptor> GetAll();

    RuleSetDescriptor GetRequired(string ruleSetId);
}
