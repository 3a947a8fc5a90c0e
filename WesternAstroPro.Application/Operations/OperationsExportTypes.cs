/*
 * Requests and results of the non-PDF exports (SNS card images, text reports and the .ics
 * calendar), the PNG file name of an SNS card, the stored cockpit note, mail templates and report
 * layout, and the product's default practitioner profile.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Operations;

public sealed record SnsCardExportRequest(
    SnsCardTemplateKind Template,
    NatalChart ReferenceChart,
    DateOnly Date,
    SnsCardSizeKind Size,
    SnsCardColorThemeKind ColorTheme,
    PractitionerProfile Profile,
    string OutputDirectory);

public sealed record SnsCardExportResult(string OutputPath, int Width, int Height, long BytesWritten, string Message);

/// <summary>SNS カード画像のファイル名（テンプレート・日付・サイズ・配色が同じなら同じ名前）。</summary>
public static class SnsCardFileNaming
{
    public static string BuildFileName(SnsCardTemplateKind template, DateOnly date, SnsCardSizeKind size, SnsCardColorThemeKind color) =>
        $"sns-{template}-{date:yyyyMMdd}-{size}-{color}.png".ToLowerInvariant();
}

/// <summary>Heading and summary lines as the reading screen shows them; Lines are the report rows.</summary>
public sealed record TextReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> Lines,
    string OutputDirectory,
    TextReportFormat Format,
    PractitionerProfile? Profile = null);

public sealed record TextReportExportResult(string OutputPath, long BytesWritten, string Message);

/// <summary>FromDate から Days 日分の予約をカレンダーファイルにする。</summary>
public sealed record IcsExportRequest(IReadOnlyList<AppointmentDto> Appointments, DateOnly FromDate, int Days, string OutputDirectory);

public sealed record IcsExportResult(string OutputPath, int EventCount, string Message);

/// <summary>ライブ鑑定コックピットのメモ一件（顧客ごとに保存）。</summary>
public sealed record CockpitNoteEntry(DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string EntryId);

/// <summary>メール鑑定の定型文。{customerName} と {category} は送信時に置き換える。</summary>
public sealed record MailTemplateSet(string Greeting, string Closing, string Disclaimer);

/// <summary>鑑定書の章（Key）の表示有無。並び順が章の順になる。</summary>
public sealed record ReportChapterSetting(string Key, bool Enabled);

/// <summary>鑑定書のレイアウト設定（章の順序と表示、任意の追加章）。</summary>
public sealed record ReportLayoutSettings(
    IReadOnlyList<ReportChapterSetting>? StandardChapters = null,
    IReadOnlyList<ReportChapterSetting>? LifetimeChapters = null,
    string? CustomChapterTitle = null,
    string? CustomChapterBody = null);

/// <summary>西洋占星術プロ鑑定ソフトの既定ブランド（鑑定者プロフィール未設定時に使う）。</summary>
public static class WesternAstroBranding
{
    public static PractitionerProfile DefaultProfile { get; } = new(
        "",
        "西洋占星術プロ鑑定",
        "・本書は西洋占星術の計算結果にもとづく傾向の読み解きであり、将来の出来事を断定するものではありません。\n・医療・法律・投資などの判断は、それぞれの専門家にご相談ください。",
        "#1F2F56");
}
