/*
 * Contract for one Export call that turns a diff request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IDiffReportPdfExporter
{
    DiffReportPdfResult Export(DiffReportPdfRequest request);
}
