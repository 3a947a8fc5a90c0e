/*
 * Contract for one Export call that turns a KaiunTecho request into a PDF result, with domain and
 * rule-set types in scope.
 */
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Application.Operations;

public interface IKaiunTechoPdfExporter
{
    KaiunTechoPdfResult Export(KaiunTechoPdfRequest request);
}
