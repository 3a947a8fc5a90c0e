/*
 * Contract for one Export call that turns a Takujitsu request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface ITakujitsuReportPdfExporter
{
    TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request);
}
