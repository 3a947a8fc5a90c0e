/*
 * Requests and results of the premium PDF exporters whose contracts sit in this folder: rule-set
 * comparison, family matrix, lecturer kit, follow-up centre, reading-preparation sheet, mail
 * reading, theme life map and theme detail. Every request names its output folder and may carry
 * the practitioner's profile, the trial flag and a design theme; every result gives the written
 * path (empty when nothing was written), its size, the page count, the time and a message.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Operations;

public sealed record RuleSetComparisonPdfRequest(
    string CustomerName,
    IReadOnlyList<RuleSetComparisonPdfEntry> Entries,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record RuleSetComparisonPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

/// <summary>
/// 家族相性マトリクスの一人。The exporter reads the name, the request (for the partner's birth
/// data) and the chart; Ranking, IsSelf and WisdomNumber are only carried.
/// </summary>
public sealed record FamilyMatrixMember(
    string DisplayName,
    ReadingRequest Request,
    string CustomerId,
    NatalChart Chart,
    int? Ranking = null,
    bool IsSelf = false,
    int? WisdomNumber = null);

public sealed record FamilyMatrixPdfRequest(
    string FamilyName,
    IReadOnlyList<FamilyMatrixMember> Members,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record FamilyMatrixPdfResult(string OutputPath, long BytesWritten, int PageCount, int PairCount, DateTimeOffset CreatedAt, string Message);

/// <summary>講師キットの導出手順（IsMasked の結論は穴埋め欄になる）。</summary>
public sealed record LecturerKitStepDto(string No, string Title, string Rule, string Derivation, string Result, bool IsMasked);

public sealed record LecturerKitQuizChoiceDto(string Label, string Text, bool IsCorrect);

public sealed record LecturerKitQuizDto(string No, string Question, IReadOnlyList<LecturerKitQuizChoiceDto> Choices, string Answer, string Explanation);

public sealed record LecturerKitFaqDto(string Question, string Answer);

public sealed record LecturerKitPdfRequest(
    string MaterialLabel,
    DateOnly Birth,
    Gender Gender,
    LecturerKitLevel Level,
    IReadOnlyList<LecturerKitStepDto> Steps,
    IReadOnlyList<LecturerKitFaqDto> Faq,
    IReadOnlyList<LecturerKitQuizDto> Quiz,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record LecturerKitPdfResult(string OutputPath, long BytesWritten, int PageCount, int MaskedCount, DateTimeOffset CreatedAt, string Message);

/// <summary>フォローレター一通分（宛名・挨拶・近況・検出した転機・結び）。</summary>
public sealed record FollowUpLetterInput(
    string CustomerName,
    string Greeting,
    string CurrentStatusLine,
    IReadOnlyList<WesternAstroFollowUpEvent> Events,
    string Closing);

public sealed record FollowUpCenterPdfRequest(
    DateOnly Today,
    DateOnly ToDate,
    int Months,
    int TotalCustomerCount,
    IReadOnlyList<FollowUpLetterInput> Letters,
    IReadOnlyList<string> SkippedCustomerNames,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record FollowUpCenterPdfResult(string OutputPath, long BytesWritten, int PageCount, int LetterCount, int EventCount, DateTimeOffset CreatedAt, string Message);

/// <summary>
/// 鑑定準備シートの一件（予約一件分）。ChartLine, TransitLine and ProgressedMoonLine come from
/// the customer's chart on the target date, SinceLastChanges lists the sky's changes since the
/// previous session, and Notices holds what to check first (no matching customer, namesakes,
/// chart warnings).
/// </summary>
public sealed record PrepSheetEntry(
    DateTimeOffset ScheduledAt,
    string CustomerName,
    string Theme,
    string Memo,
    string ChartLine,
    string TransitLine,
    string ProgressedMoonLine,
    string PreviousSessionLine,
    IReadOnlyList<string> SinceLastChanges,
    string NoteLine,
    IReadOnlyList<string> Notices);

public sealed record PrepSheetPdfRequest(
    DateOnly TargetDate,
    IReadOnlyList<PrepSheetEntry> Entries,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record PrepSheetPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public sealed record MailReadingPdfRequest(
    string CustomerName,
    string CategoryLabel,
    int TargetChars,
    string DraftBody,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false);

public sealed record MailReadingPdfResult(string OutputPath, long BytesWritten, int PageCount, int CharCount, DateTimeOffset CreatedAt, string Message);

/// <summary>
/// テーマ別ライフマップ。With both compatibility charts given, a partner row for the
/// relationship theme is added.
/// </summary>
public sealed record LifeMapPdfRequest(
    string CustomerName,
    NatalChart PersonChart,
    IReadOnlyList<int> Years,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null,
    NatalChart? CompatibilityChartA = null,
    NatalChart? CompatibilityChartB = null,
    string? CompatibilityNameA = null,
    string? CompatibilityNameB = null);

public sealed record LifeMapPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public sealed record ThemeDetailPdfRequest(
    string CustomerName,
    NatalChart PersonChart,
    ThemeKind Theme,
    IReadOnlyList<int> Years,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record ThemeDetailPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

/// <summary>
/// テーマ×年の流れ密度（0 平常・1 上昇・2 強い・3 整えたい）。ReasonCode holds the evidence
/// keys (TransitKey:Aspect:TargetKey;… or NONE), ReasonText the sentence shown.
/// </summary>
public sealed record ThemeYearScore(ThemeKind Theme, int Year, int Level, string ReasonCode, string ReasonText);
