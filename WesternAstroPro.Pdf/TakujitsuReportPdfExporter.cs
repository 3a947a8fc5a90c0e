/*
 * Builds a three-page PDF (a cover, a list of candidate days by purpose, and a closing notice) for
 * a clamped span of days, and writes it to the requested directory. Export checks the request,
 * registers the bundled fonts, and builds one PdfReportContext that every page builder shares for
 * its palette, font and trial markings. It gets the candidate days once from TakujitsuDayFinder
 * with an AstronomyEngineEphemeris and passes that same list to the cover for its count and to the
 * list page for its tables. After writing the file, it reads the file back to count pages and
 * bytes for the result.
 */
using System.Globalization;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Pdf;

/// <summary>
/// 目的別択日レポートの PDF を QuestPDF で生成する。
/// 月相と月のサインから割り出した候補日を用途別に記載し、
/// 吉凶の順位づけ（◎○△）は付けない＝参考資料。
/// </summary>
public sealed class TakujitsuReportPdfExporter : ITakujitsuReportPdfExporter
{
    /// <summary>
    /// Family name under which the bundled font files are registered, and the font the context
    /// hands to every page.
    /// </summary>
    private const string FontName = "WesternAstroMincho";
    private static readonly string[] BundledFontFiles =
        ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Throws before touching the disk when OutputDirectory is blank, then writes one PDF and
    /// returns its path, size, page count and candidate count.
    /// </summary>
    public TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        Directory.CreateDirectory(request.OutputDirectory);
        // Registration must come before the document is built, because the page setup refers to
        // this font by FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A missing profile falls back to the default branding, and the trial flag travels with
        // the badge text and title prefix that the shared components use.
        var ctx = new PdfReportContext(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            trialWatermark: "体験版　SAMPLE",
            trialFooter: "【体験版・SAMPLE】 ");

        // Out-of-range requests are pulled into 7–180, so a request for 3 days covers 7 and one
        // for 400 covers 180.
        int days = Math.Clamp(request.Days, 7, 180);
        DateOnly fromDate = request.FromDate;
        // The end date is inclusive: a 30-day span ends 29 days after FromDate, and that end date
        // is only shown on the cover.
        DateOnly toDate = request.FromDate.AddDays(days - 1);
        var engine = new AstronomyEngineEphemeris();
        IReadOnlyList<TakujitsuDayEntry> entries = TakujitsuDayFinder.Find(engine, fromDate, days);

        // A blank or whitespace name becomes empty, which both drops the name row from the cover
        // and drops the name prefix from the file name.
        string customerLabel = string.IsNullOrWhiteSpace(request.CustomerName) ? "" : request.CustomerName.Trim();
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, customerLabel, fromDate, toDate, days, entries.Count);
            AddCandidateListPage(container, ctx, entries);
            AddClosingPage(container, ctx);
        });

        // The file name is the optional trimmed name plus an underscore, then a local timestamp to
        // the second, then the fixed report title, and the whole name is passed through
        // MakeSafeFileName before use.
        string name = $"{(customerLabel.Length > 0 ? customerLabel + "_" : "")}{DateTime.Now:yyyyMMdd_HHmmss}_目的別択日レポート.pdf";
        string outputPath = Path.Combine(request.OutputDirectory, PdfReportComponents.MakeSafeFileName(name));
        document.GeneratePdf(outputPath);

        // Page and byte counts are read from the written file, so they must come after
        // GeneratePdf.
        int pageCount = PdfPageCounter.Count(outputPath);
        long byteCount = new FileInfo(outputPath).Length;
        return new TakujitsuReportPdfResult(outputPath, byteCount, pageCount, entries.Count, DateTimeOffset.Now,
            $"目的別択日レポートを作成しました（候補日 {entries.Count} 件）。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx,
        string customerLabel, DateOnly fromDate, DateOnly toDate, int days, int candidateCount)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "目的別　吉日レポート",
                    "月相・月の星座からみた、開始・契約・休養・整理の日取りの参考資料");

                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    // The name row appears only when a customer name was given, and it gets the
                    // honorific suffix.
                    if (customerLabel.Length > 0)
                    {
                        PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", customerLabel + " 様");
                    }
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", $"{fromDate:yyyy年M月d日} 〜 {toDate:yyyy年M月d日}（{days}日間）");
                    // This shows the total of all entries returned by the finder, not a count per
                    // purpose.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "候補日", $"{candidateCount}件");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("月相（新月・満月など8相）と月の在泊サインから、「開始」（新月＝始まり）・「契約」（満月＝成就）・「休養」（暁の月＝休息）・「整理」（下弦の月＝手放し）の4つの用途に対応する日を、対象期間の中から抽出しています。個人の出生図によらない月の巡りの目安のため、吉凶の順位づけ（◎○△等）は付けていません。")
                    .FontSize(9.8f).LineHeight(1.6f);
            });
            // Every page adds the shared footer after its content, so all three pages carry the
            // same footer.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddCandidateListPage(IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<TakujitsuDayEntry> entries)
    {
        PdfPalette p = ctx.Palette;
        CultureInfo jaJp = CultureInfo.GetCultureInfo("ja-JP");

        // 用途ごとに、日付順で候補日を列挙する。
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "候補日一覧", "用途別・日付順");
                // Groups follow the order in TakujitsuPurposes.Ordered, and each group is
                // re-sorted by date whatever order the finder returned.
                foreach (string purpose in TakujitsuPurposes.Ordered)
                {
                    List<TakujitsuDayEntry> group = entries.Where(e => e.Purpose == purpose).OrderBy(e => e.Date).ToList();
                    column.Item().PaddingTop(12).Text($"「{purpose}」向き　{group.Count}件").FontSize(11).SemiBold().FontColor(p.Navy);
                    // A purpose with no days still gets its heading with a count of 0, plus a
                    // notice in place of an empty table.
                    if (group.Count == 0)
                    {
                        column.Item().PaddingTop(4).Text("この期間には該当する日がありませんでした。").FontSize(9.6f).FontColor(p.SubInk);
                        continue;
                    }

                    column.Item().PaddingTop(4).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(92);
                            columns.ConstantColumn(40);
                            columns.ConstantColumn(96);
                            columns.RelativeColumn();
                        });
                        // The navy header row is declared as the table header, so QuestPDF repeats
                        // it when a long group runs onto the next page.
                        table.Header(h =>
                        {
                            foreach (string t in new[] { "日付", "曜日", "月相", "月のサイン" })
                            {
                                h.Cell().Background(p.Navy).Padding(3.5f).Text(t).FontSize(8.6f).SemiBold().FontColor(Colors.White);
                            }
                        });
                        for (int i = 0; i < group.Count; i++)
                        {
                            TakujitsuDayEntry e = group[i];
                            // Rows alternate between white and the washi colour, starting with
                            // white at index 0.
                            string bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                            // The date is formatted with the ja-JP culture, so the abbreviated
                            // weekday inside the brackets is Japanese whatever the machine's
                            // culture is.
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Date.ToString("yyyy/M/d(ddd)", jaJp)).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(WeekdayJa(e.Date)).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.MoonPhaseLabel).FontSize(8.4f).SemiBold().FontColor(p.Navy);
                            // The raw MoonSign is turned into its Japanese name through the
                            // glossary before printing.
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(WesternAstroGlossary.SignJa(e.MoonSign)).FontSize(8.6f);
                        }
                    });
                }

                column.Item().PaddingTop(10).Text("※ 月相・月のサインは、太陽・月の黄経（トロピカル）から求めた既存の計算結果です。暦注・六曜・方位は含みません。")
                    .FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Maps the day of the week to a one-character Japanese label, and the default branch catches
    /// Saturday.
    /// </summary>
    private static string WeekdayJa(DateOnly date) => date.DayOfWeek switch
    {
        DayOfWeek.Sunday => "日",
        DayOfWeek.Monday => "月",
        DayOfWeek.Tuesday => "火",
        DayOfWeek.Wednesday => "水",
        DayOfWeek.Thursday => "木",
        DayOfWeek.Friday => "金",
        _ => "土"
    };

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text("本レポートは、日取りをお考えいただく際の参考情報です。西洋占星術の枠内（月相・月の在泊サイン）での目安であり、結果を保証するものではありません。実際の日取りは、ご自身のご都合や関係者との調整を優先してお決めください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, followed by a fixed line about copying,
                // joined by a newline inside a single text block.
                column.Item().PaddingTop(4).Text($"{ctx.Profile.Disclaimer}\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
