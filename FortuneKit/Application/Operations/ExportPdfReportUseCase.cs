/*
 * Use case behind the shell's PDF export command: hands the request to the registered reading
 * report exporter and returns its result, whose Message and OutputPath the shell shows.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定書 PDF の作成。</summary>
public sealed class ExportPdfReportUseCase(IReadingReportExporter exporter)
{
    public Task<ReportExportResultDto> ExecuteAsync(ReportExportRequest request, CancellationToken cancellationToken = default) =>
        exporter.ExportAsync(request, cancellationToken);
}
