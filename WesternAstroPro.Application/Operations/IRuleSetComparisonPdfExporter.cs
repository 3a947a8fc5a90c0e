/*
 * Contract for one Export call that turns a rule-set comparison request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IRuleSetComparisonPdfExporter
{
    RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request);
}
