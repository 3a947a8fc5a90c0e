/*
 * Turns one client's chart and a year into a multi-page PDF on disk, then reports the file's path,
 * size, page count and a completion message. Export checks the request, registers the bundled
 * fonts and builds one shared PdfReportContext with palette, trial flag, font, theme and sample
 * markings. It then computes the year's month rows once through MonthlyDeepReportBuilder. Those
 * same rows feed the cover total, the overview table and every month page, so all counts in the
 * document agree. Pages are added in a fixed order: cover, overview, one page per month row, then
 * the closing page.
 */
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
/// Holds no instance state, only constants and a static font list, and every page builder is
/// static, so one instance can serve any number of exports.
/// </summary>
public sealed class MonthlyDeepReportPdfExporter : IMonthlyDeepReportPdfExporter
{
    /// <summary>
    /// Family name under which the bundled font files are registered; the same name goes into the
    /// context so every page's text resolves to those files.
    /// </summary>
    private const string FontName = "WesternAstroMincho";

#pragma warning disable CS0162
    private const bool IsPremiumBuild = true;
#pragma warning restore CS0162

    /// <summary>
    /// File names looked up under resources/fonts beside the application's base directory; all
    /// three weights are registered under FontName.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    /// <summary>
    /// Validates only the customer name and output directory, throwing ArgumentException before
    /// anything is written; the chart and year are passed to the builder unchecked.
    /// </summary>
    public MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // Runs before rendering so GeneratePdf has a folder to write into; if the folder already
        // exists, this does nothing.
        Directory.CreateDirectory(request.OutputDirectory);
        // Has to run before the document is generated, because page text asks for FontName and
        // would not find the bundled faces without this registration.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // A null profile falls back to the default branding; the two sample-marking strings are
        // handed over together with request.IsTrial.
        var ctx = new PdfReportContext(request.Profile ?? WesternAstroBranding.DefaultProfile, request.IsTrial, FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId), "体験版\u3000SAMPLE", "【体験版・SAMPLE】 ");

        var engine = new AstronomyEngineEphemeris();
        // Month rows are computed once and reused by every page below; their order decides the
        // order of the month pages.
        var months = MonthlyDeepReportBuilder.BuildYear(engine, request.PersonChart, request.Year);

        // Describes the pages only; layout and writing the file happen at GeneratePdf.
        var document = Document.Create(doc =>
        {
            AddCoverPage(doc, ctx, request, months);
            AddYearOverviewPage(doc, ctx, request, months);
            // One page is added per row, so twelve rows give at least fifteen pages; a long
            // transit table flows onto extra pages.
            foreach (var month in months)
            {
                AddMonthPage(doc, ctx, request.Year, month);
            }
            AddClosingPage(doc, ctx, request);
        });
        // The timestamp goes down to the second, so repeated exports for the same client and year
        // get separate files; the whole name is sanitised because the customer name is free text.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_月運深掘りレポート_{request.Year}年.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);

        // Pages are counted from the written file rather than predicted, so overflow pages from
        // long month tables are included.
        var pages = PdfPageCounter.Count(path);
        var byteCount = new FileInfo(path).Length;
        return new MonthlyDeepReportPdfResult(path, byteCount, pages, DateTimeOffset.Now, $"{request.Year}年の月運深掘りレポートを作成しました。");
    }

    /// <summary>
    /// Cover page with the client's name, the period and the year's total transit count taken from
    /// the shared rows.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, IReadOnlyList<MonthlyDeepReportMonthRow> months)
    {
        var p = ctx.Palette;
        // Adds up every row's full transit list; for example, rows holding 4, 0 and 7 transits
        // give 11.
        var totalTransits = months.Sum(m => m.AllTransits.Count);
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月運深掘りレポート", $"{request.Year}年\u3000{ctx.Profile.Brand}");
                column.Item().PaddingTop(20).AlignCenter().Text($"{request.Year}年").FontSize(38).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(4).AlignCenter().Text("の月運を1か月ずつ深掘り").FontSize(12).FontColor(p.SubInk);
                column.Item().PaddingTop(30).AlignCenter().Text($"{request.CustomerName}\u3000様").FontSize(20).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);

                // Label column fixed at 150 points; the value column takes the rest of the width.
                column.Item().PaddingTop(18).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(150);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", $"{request.Year}年1月〜12月");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "収録内容", "年間概観・月別12頁（進行の月＋その月の全トランジット）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "この年のトランジット合計", $"{totalTransits} 件");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本レポートは、年間トランジット手帳（主要3件までの簡易一覧）とは別に、各月に正確アスペクトが成立するトランジットを全件掲載し、" +
                          "進行の月（セカンダリ・プログレッション）と重ねて読むための資料です。断定的な吉凶を示すものではありません。")
                    .FontSize(9.6f).LineHeight(1.65f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// One table row per month row, showing the transit count and the progressed Moon phase and
    /// sign for that month.
    /// </summary>
    private static void AddYearOverviewPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, IReadOnlyList<MonthlyDeepReportMonthRow> months)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年の年間概観", "月ごとのトランジット件数と進行の月");
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(36);
                        columns.ConstantColumn(64);
                        columns.RelativeColumn();
                        columns.ConstantColumn(96);
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "月", "件数", "進行月相", "進行の月" })
                        {
                            header.Cell().Background(p.Navy).Padding(4).Text(h).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    // Odd indexes get the washi background, so rows alternate starting with white;
                    // i = 1 is shaded.
                    for (var i = 0; i < months.Count; i++)
                    {
                        var m = months[i];
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        // Each row adds exactly four cells to match the four column definitions,
                        // because the table fills cells left to right and one extra or missing
                        // cell would shift every row after it.
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text($"{m.Month}月").FontSize(8.8f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text($"{m.AllTransits.Count}件").FontSize(8.6f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(m.ProgressedMoonPhaseLabel).FontSize(8.2f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(WesternAstroGlossary.SignJa(m.ProgressedMoonSign)).FontSize(8.2f);
                    }
                });
                column.Item().PaddingTop(10).Text("件数＝この月に正確アスペクトが成立するトランジットの総数（年間トランジット手帳の「最大3件」とは異なり、絞り込みを行っていません）。")
                    .FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Detail page for one month: a summary box, then either an empty-month notice or a table
    /// listing every transit.
    /// </summary>
    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, int year, MonthlyDeepReportMonthRow month)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{year}年{month.Month}月の深掘り", $"進行月相\u3000{month.ProgressedMoonPhaseLabel}\u3000進行の月＝{WesternAstroGlossary.SignJa(month.ProgressedMoonSign)}");

                // Duplicates are dropped before taking three, in list order; for example, themes
                // A, A, B, C, D give A, B, C.
                var themes = month.AllTransits.Select(e => e.Theme).Distinct().Take(3).ToList();
                // With no transits this is empty, so the summary ends after the progressed Moon
                // sentence.
                var themesSentence = themes.Count == 0 ? "" : $"この月は「{string.Join("」「", themes)}」といったテーマのトランジットが重なります。";
                column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text($"進行の月は{WesternAstroGlossary.SignJa(month.ProgressedMoonSign)}にあり、月相は{month.ProgressedMoonPhaseLabel}です。{themesSentence}")
                    .FontSize(9.8f).LineHeight(1.7f);

                column.Item().PaddingTop(14).Text($"この月のトランジット（{month.AllTransits.Count}件・正確日順）").FontSize(11).SemiBold().FontColor(p.Navy);

                // The early return only leaves the column builder, so the footer below is still
                // added to an empty month's page.
                if (month.AllTransits.Count == 0)
                {
                    column.Item().PaddingTop(6).Text("この月に正確アスペクトが成立するトランジットはありません。").FontSize(9.6f).FontColor(p.SubInk);
                    return;
                }

                column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(60);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.7f);
                        columns.ConstantColumn(42);
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "正確日", "トランジット", "テーマ", "オーブ" })
                        {
                            header.Cell().Background(p.Navy).Padding(3.5f).Text(h).FontSize(8.4f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    // Rows are listed in the order the builder supplied, with the same alternating
                    // shading as the overview.
                    for (var i = 0; i < month.AllTransits.Count; i++)
                    {
                        var t = month.AllTransits[i];
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text($"{t.ExactDate:M/d}").FontSize(8.4f);
                        // The retrograde flag only appends a suffix after the natal point; the
                        // planet-aspect-point order stays the same.
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text($"{WesternAstroGlossary.PointJa(t.TransitPoint)} {WesternAstroGlossary.AspectJa(t.Aspect)} {WesternAstroGlossary.PointJa(t.NatalPoint)}{(t.Retrograde ? "（逆行）" : "")}")
                            .FontSize(8.2f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(t.Theme).FontSize(8f);
                        // Orb is shown to one decimal place, so 1.26 prints as 1.3°.
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text($"{t.MinOrb:0.0}°").FontSize(8f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Closing page that names the client and year again, then prints the profile's disclaimer.
    /// </summary>
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって");
                column.Item().PaddingTop(12).Text($"本レポートは、{request.CustomerName} 様の{request.Year}年について、進行の月（セカンダリ・プログレッション）と" +
                    "トランジットの巡りを、西洋占星術の枠内の既存計算だけで月ごとに整理したものです。断定的な吉凶を示すものではなく、1年を通した月々の過ごし方の目安としてご活用ください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The fixed notice against reproduction always follows the profile's own
                // disclaimer text on a new line.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
