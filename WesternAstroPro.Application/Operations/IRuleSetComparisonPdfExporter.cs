/*
 * Contract for one Export call that turns a rule-set comparison request into a PDF result, with
 * domain and rule-set types in scope.
 */
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Application.Operations;

public interface IRuleSetComparisonPdfExporter
{
    RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request);
}
