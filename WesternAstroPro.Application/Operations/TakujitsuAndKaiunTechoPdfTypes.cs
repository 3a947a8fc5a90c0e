using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Operations;

/// <summary>目的別択日レポートPDFの生成リクエスト。</summary>
public sealed record TakujitsuReportPdfRequest(
    DateOnly FromDate,
    int Days,
    string OutputDirectory,
    string? CustomerName = null,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>目的別択日レポートPDFの生成結果。</summary>
public sealed record TakujitsuReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int CandidateCount,
    DateTimeOffset CreatedAt,
    string? Message);

/// <summary>年間トランジット手帳PDFの生成リクエスト。</summary>
public sealed record KaiunTechoPdfRequest(
    string CustomerName,
    int Year,
    NatalChart PersonChart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>年間トランジット手帳PDFの生成結果。</summary>
public sealed record KaiunTechoPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string? Message);
