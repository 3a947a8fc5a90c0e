/*
 * Contract for one Export call that turns a life map request, built on domain and rule-set types,
 * into a PDF result.
 */
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Application.Operations;

public interface ILifeMapPdfExporter
{
    LifeMapPdfResult Export(LifeMapPdfRequest request);
}
