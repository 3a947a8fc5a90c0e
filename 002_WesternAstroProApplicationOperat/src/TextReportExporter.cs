/*
 * Offers plain text or RTF output and one Export call for text reports.
 */
namespace WesternAstroPro.Application.Operations;

public enum TextReportFormat
{
    PlainText,
    Rtf,
}

public interface ITextReportExporter
{
    TextReportExportResult Export(TextReportExportRequest request);
}
