/*
 * Contract for one Export call that turns a KaiunTecho request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IKaiunTechoPdfExporter
{
    KaiunTechoPdfResult Export(KaiunTechoPdfRequest request);
}
