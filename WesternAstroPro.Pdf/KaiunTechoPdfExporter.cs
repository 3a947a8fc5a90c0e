/*
 * Builds a yearly transit planner PDF for one client and writes it to disk. Export checks the
 * request, registers the bundled fonts, builds a shared PdfReportContext, and asks
 * KaiunTechoBuilder for the year's month rows. It then declares pages in a fixed order: cover,
 * usage notes, a year overview table, one page per month row, and a closing page with a notes box
 * and disclaimer. Every page helper gets the same context for palette, font and footer, and the
 * overview and month pages read the same month rows. After saving, it reads back the file size and
 * page count and returns them with the path.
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
/// 年間トランジット手帳PDF。<see cref="KaiunTechoBuilder"/>で年間を組んで描画する。
/// 月ごとにページを分け、各ページ下段に書き込み欄を設ける。
/// </summary>
public sealed class KaiunTechoPdfExporter : IKaiunTechoPdfExporter
{
    /// <summary>
    /// Family name the bundled fonts are registered under; the same value goes into the context so
    /// page styling refers to the registered family.
    /// </summary>
    private const string FontName = "WesternAstroMincho";

    /// <summary>
    /// Files looked up in resources/fonts under the application base directory when FontName is
    /// registered.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Runs the whole export synchronously and returns once the file is on disk. Throws
    /// ArgumentException naming request when the customer name or output directory is null, empty
    /// or whitespace only; both checks run before any folder or file is touched.
    /// </summary>
    public KaiunTechoPdfResult Export(KaiunTechoPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));

        // Creates the folder, including any missing parent folders, so GeneratePdf has a target;
        // an existing folder is left as is.
        Directory.CreateDirectory(request.OutputDirectory);
        // Fonts must be registered before any page text uses FontName.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // The theme resolved from DesignThemeId supplies the palette that every page reads through
        // ctx.Palette.
        var designTheme = WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId);
        const string trialWatermark = "体験版　SAMPLE";
        const string trialFooter = "【体験版・SAMPLE】 ";

        // A null Profile falls back to the default branding profile; this one context is then
        // shared by every page builder below.
        var ctx = new PdfReportContext(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            designTheme,
            trialWatermark,
            trialFooter);

        // A fresh ephemeris is made for each export; BuildYear combines it with the natal chart to
        // give one row per month, each holding that month's major transits and progressed-moon
        // phase and sign.
        var ephemeris = new AstronomyEngineEphemeris();
        var months = KaiunTechoBuilder.BuildYear(ephemeris, request.PersonChart, request.Year);

        // Page order in the PDF follows the order of these calls. With N month rows there are N +
        // 4 page definitions, e.g. 16 for 12 rows, though long content may flow onto extra pages.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            AddUsagePage(container, ctx);
            AddYearOverviewPage(container, ctx, request, months);

            foreach (var month in months)
                AddMonthPage(container, ctx, request.Year, month);

            AddClosingPage(container, ctx, request);
        });

        // Joins the customer name, a local timestamp to the second and the year, then passes the
        // result through MakeSafeFileName; the timestamp keeps exports made in different seconds
        // from sharing a name.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_年間トランジット手帳_{request.Year}年.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);

        // Page count and size are read from the saved file rather than from the page definitions,
        // so they reflect what was actually written.
        var pageCount = PdfPageCounter.Count(filePath);
        var size = new FileInfo(filePath).Length;
        var message = $"{request.Year}年の年間トランジット手帳を作成しました。";
        return new KaiunTechoPdfResult(filePath, size, pageCount, DateTimeOffset.Now, message);
    }

    // ---------- 表紙 ----------
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            // Like every page helper here, this configures the page from ctx and adds the shared
            // footer, so all pages share size, font and footer.
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間トランジット手帳", $"{request.Year}年　{ctx.Profile.Brand}");

                // Stacks the large year, the client name with an honorific, a 220pt gold rule and
                // the creation date from the local clock, all centred under the heading.
                column.Item().PaddingTop(30).AlignCenter()
                    .Text($"{request.Year}").FontSize(48).Bold().FontColor(palette.Navy);
                column.Item().PaddingTop(6).AlignCenter()
                    .Text("年の手帳").FontSize(13).FontColor(palette.SubInk);
                column.Item().PaddingTop(40).AlignCenter()
                    .Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(palette.Navy);
                column.Item().PaddingTop(30).AlignCenter().Width(220)
                    .LineHorizontal(0.8f).LineColor(palette.Gold);
                column.Item().PaddingTop(16).AlignCenter()
                    .Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(palette.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---------- 使い方 ----------
    private static void AddUsagePage(IDocumentContainer container, PdfReportContext ctx)
    {
        var palette = ctx.Palette;
        const float lineHeight = 1.7f;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "この手帳の使い方");
                // Describes what each month page shows, so this wording depends on what
                // KaiunTechoBuilder puts in each row.
                column.Item().PaddingTop(14).Text(
                        "この手帳は、1年間のトランジット（運行天体からの働きかけ）の流れをおおまかにつかみ、" +
                        "日々のメモに活かしていただくためのものです。各月のページには、その月に正確アスペクトが成立する主なトランジット（最大3件）と、" +
                        "進行の月（セカンダリ・プログレッション）の月相・在泊サインを記しています。" +
                        "断定的な吉凶ではなく、時期の目安としてご覧ください。")
                    .FontSize(10.5f).LineHeight(lineHeight);
                // Shaded box defining the two terms used in the tables: major transits, and the
                // progressed moon's phase and sign.
                column.Item().PaddingTop(16).Background(palette.Washi).Border(1).BorderColor(palette.Line)
                    .Padding(12).Column(box =>
                    {
                        box.Item().Text("表記の見方").FontSize(11).SemiBold().FontColor(palette.Navy);
                        box.Item().PaddingTop(6).Text(
                                "主要トランジット＝運行天体がネイタルの主要点へ結ぶ主要アスペクト" +
                                "（コンジャンクション・セクスタイル・スクエア・トライン・オポジション）のうち、オーブの小さい順に最大3件。")
                            .FontSize(9.6f);
                        box.Item().PaddingTop(4).Text(
                                "進行月相・進行月サイン＝1日1年法（セカンダリ・プログレッション）による、その月時点の進行の月の状態。")
                            .FontSize(9.6f);
                    });
                column.Item().PaddingTop(16).Text(
                        "各ページ下段には、メモ欄を設けています。予定や気づきを書き込んでご活用ください。")
                    .FontSize(10).FontColor(palette.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---------- 年間概観 ----------
    private static void AddYearOverviewPage(
        IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request, IReadOnlyList<KaiunTechoMonthRow> months)
    {
        var palette = ctx.Palette;
        // Summed before the page is built so the heading can show the year's total; rows with 2, 0
        // and 3 transits give 5.
        var totalTransits = months.Sum(m => m.MajorTransits.Count);
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年の年間概観", $"主要トランジット　合計{totalTransits}件");

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Month and progressed-moon columns have fixed widths of 36, 72 and 96
                        // points, and the transit column takes whatever width remains.
                        columns.ConstantColumn(36);
                        columns.RelativeColumn(1);
                        columns.ConstantColumn(72);
                        columns.ConstantColumn(96);
                    });

                    // The header row repeats at the top of each page if the table breaks across
                    // pages.
                    table.Header(header =>
                    {
                        foreach (var heading in new[] { "月", "主要トランジット", "進行月相", "進行の月" })
                        {
                            header.Cell().Background(palette.Navy).Padding(4)
                                .Text(heading).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                        }
                    });

                    for (var i = 0; i < months.Count; i++)
                    {
                        var month = months[i];
                        // Stripes the rows: even indices are white and odd ones washi, so the
                        // second month (index 1) is shaded.
                        var rowColor = i % 2 == 1 ? palette.Washi : "#FFFFFF";

                        // Cells fill the table row by row in column order, so each pass must add
                        // exactly four cells or later rows shift columns.
                        table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                            .Padding(4).Text($"{month.Month}月").FontSize(8.8f).SemiBold().FontColor(palette.Navy);

                        // Empty months show a dash. Otherwise each transit becomes the transit
                        // point, aspect and natal point in Japanese with no spaces, joined by
                        // slashes.
                        var transitText = month.MajorTransits.Count == 0
                            ? "―"
                            : string.Join("／", month.MajorTransits.Select(e =>
                                WesternAstroGlossary.PointJa(e.TransitPoint) + WesternAstroGlossary.AspectJa(e.Aspect) +
                                WesternAstroGlossary.PointJa(e.NatalPoint)));
                        table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                            .Padding(4).Text(transitText).FontSize(8.2f);

                        table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                            .Padding(4).Text(month.ProgressedMoonPhaseLabel).FontSize(8.2f);

                        table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                            .Padding(4).Text(WesternAstroGlossary.SignJa(month.ProgressedMoonSign)).FontSize(8.2f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---------- 月ページ ----------
    private static void AddMonthPage(
        IDocumentContainer container, PdfReportContext ctx, int year, KaiunTechoMonthRow month)
    {
        var palette = ctx.Palette;
        const float lineHeight = 1.3f;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The heading carries the month plus its progressed moon phase and sign, so those
                // still appear when the month has no transits.
                PdfReportComponents.AddHeading(column, ctx,
                    $"{year}年{month.Month}月",
                    "進行月相　" + month.ProgressedMoonPhaseLabel + "　進行の月＝" +
                    WesternAstroGlossary.SignJa(month.ProgressedMoonSign));

                column.Item().PaddingTop(10).Text("主要トランジット")
                    .FontSize(11).SemiBold().FontColor(palette.Navy);

                // A month with no transits gets an explanatory sentence instead of an empty table.
                if (month.MajorTransits.Count == 0)
                {
                    column.Item().PaddingTop(6).Text("この月に正確アスペクトが成立する主要トランジットはありません。")
                        .FontSize(9.6f).FontColor(palette.SubInk);
                }
                else
                {
                    column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(lineHeight)).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Exact-date and orb columns are fixed at 74 and 46 points, and the
                            // remaining width is split 1.4 to 1.8 between transit and theme.
                            columns.ConstantColumn(74);
                            columns.RelativeColumn(1.4f);
                            columns.RelativeColumn(1.8f);
                            columns.ConstantColumn(46);
                        });

                        table.Header(header =>
                        {
                            foreach (var heading in new[] { "正確日", "トランジット", "テーマ", "オーブ" })
                            {
                                header.Cell().Background(palette.Navy).Padding(4)
                                    .Text(heading).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                            }
                        });

                        for (var i = 0; i < month.MajorTransits.Count; i++)
                        {
                            var transit = month.MajorTransits[i];
                            var rowColor = i % 2 == 1 ? palette.Washi : "#FFFFFF";

                            // Shows month and day without leading zeros.
                            table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                                .Padding(4).Text($"{transit.ExactDate:M/d}").FontSize(8.8f);
                            // Uses the same terms as the overview row but with spaces, and appends
                            // a retrograde mark when the transit's Retrograde flag is set.
                            table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                                .Padding(4).Text(
                                    WesternAstroGlossary.PointJa(transit.TransitPoint) + " " +
                                    WesternAstroGlossary.AspectJa(transit.Aspect) + " " +
                                    WesternAstroGlossary.PointJa(transit.NatalPoint) +
                                    (transit.Retrograde ? "（逆行）" : ""))
                                .FontSize(8.6f).SemiBold().FontColor(palette.Navy);
                            table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                                .Padding(4).Text(transit.Theme).FontSize(8.4f);
                            // The orb is rounded to one decimal, e.g. 1.26 becomes 1.3°.
                            table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(palette.Line)
                                .Padding(4).Text($"{transit.MinOrb:0.0}°").FontSize(8.4f);
                        }
                    });
                }

                column.Item().PaddingTop(14).Text("メモ")
                    .FontSize(10).SemiBold().FontColor(palette.Navy);
                // A bordered box 160pt high with empty text leaves blank space for handwriting.
                column.Item().PaddingTop(4).Border(1).BorderColor(palette.Line).Height(160)
                    .Padding(6).Text("").FontSize(9);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---------- 巻末 ----------
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var palette = ctx.Palette;
        const float lineHeight = 1.6f;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "巻末メモ");
                // A larger blank box, 360pt high, serves as the end-of-book notes area.
                column.Item().PaddingTop(10).Border(1).BorderColor(palette.Line).Height(360).Padding(10).Text("").FontSize(10);
                column.Item().PaddingTop(16).Text("免責事項")
                    .FontSize(11).SemiBold().FontColor(palette.Enji);
                // The profile's disclaimer is followed, on a new line, by a fixed notice against
                // copying.
                column.Item().PaddingTop(4).Text(
                        ctx.Profile.Disclaimer + "\n" +
                        "・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(lineHeight);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
