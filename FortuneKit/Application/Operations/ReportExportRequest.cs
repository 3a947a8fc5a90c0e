/*
 * What one reading report export or preview needs: who and what it is for, the reading text and
 * its summary rows, the output folder, the kind of report, the practitioner's profile, the chart
 * drawings as SVG, the trial flag and the design theme, plus an optional day-calendar drawing.
 * The kinds name the report layouts the exporter builds; any other layout is the standard one.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定書の種別（標準版・要約版・年運・相性・一生）。</summary>
public enum ReportExportKind
{
    Standard,
    SummaryOnly,
    AnnualFortune,
    Compatibility,
    Lifetime,
}

/// <summary>鑑定書 PDF の出力・プレビュー依頼。</summary>
public sealed record ReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    ReportExportKind Kind,
    PractitionerProfile? Profile = null,
    IReadOnlyList<string>? ChartSvgs = null,
    bool IsTrial = false,
    string? DesignThemeId = null,
    string? DayCalendarSvg = null,
    string? DayCalendarTitle = null);

/// <summary>鑑定書 PDF の出力結果。</summary>
public sealed record ReportExportResultDto(string OutputPath, long BytesWritten, DateTimeOffset CreatedAt, string Message);

/// <summary>鑑定書 PDF の出力。</summary>
public interface IReadingReportExporter
{
    Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>鑑定書の画面プレビュー（各ページの PNG）。</summary>
public interface IReadingReportPreviewer
{
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}
