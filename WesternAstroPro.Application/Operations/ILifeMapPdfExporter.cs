/*
 * Contract for one Export call that turns a life map request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface ILifeMapPdfExporter
{
    LifeMapPdfResult Export(LifeMapPdfRequest request);
}
