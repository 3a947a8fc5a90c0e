namespace WesternAstroPro.Application.Operations;

using FortuneKit.Application.Operations;

/// <summary>天文暦 PDF 生成リクエスト</summary>
public sealed record AstroCalendarPdfRequest(
    int Year,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>天文暦PDF生成結果</summary>
public sealed record AstroCalendarPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
