/*
 * Contract for one Export call that turns a prep sheet request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IPrepSheetPdfExporter
{
    PrepSheetPdfResult Export(PrepSheetPdfRequest request);
}
