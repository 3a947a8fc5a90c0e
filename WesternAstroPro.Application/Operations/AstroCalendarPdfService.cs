namespace WesternAstroPro.Application.Operations;

using FortuneKit.Application.Operations;

/// <summary>年間トランジット手帳 PDF 生成リクエスト</summary>
public sealed record AstroCalendarPdfRequest(
    int Year,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>年間トランジット手帳PDF生成結果</summary>
public sealed record AstroCalendarPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
