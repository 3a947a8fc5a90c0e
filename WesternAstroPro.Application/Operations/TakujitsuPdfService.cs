using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Operations;

/// <summary>受注ミニPDF（占術=Western）の生成リクエスト。</summary>
public sealed record TakujitsuReportPdfRequest(
    DateOnly FromDate,
    int Days,
    string OutputDirectory,
    string? CustomerName = null,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>受注ミニPDF（占術=Western）の生成結果。</summary>
public sealed record TakujitsuReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int CandidateCount,
    DateTimeOffset CreatedAt,
    string? Message);

/// <summary>大運・年運PDFの生成リクエスト。</summary>
public sealed record KaiunTechoPdfRequest(
    string CustomerName,
    int Year,
    NatalChart PersonChart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>大運・年運PDFの生成結果。</summary>
public sealed record KaiunTechoPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string? Message);
