/*
 * Contract for one Export call that turns a family matrix request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IFamilyMatrixPdfExporter
{
    FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request);
}
