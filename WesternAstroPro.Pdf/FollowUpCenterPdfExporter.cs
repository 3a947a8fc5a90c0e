/*
 * Composes a single QuestPDF document and writes it into the requested output folder: one summary
 * page, then one letter section per entry in request.Letters, in request order. Export validates
 * the folder, registers the bundled fonts and builds one shared PdfReportContext that every page
 * builder reads for font, palette and trial marking. The event total is computed once, so the
 * summary table and the returned result always agree. After the file is written, the page count
 * and file size are read back from disk, not derived from the letter count.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;

namespace WesternAstroPro.Pdf;

/// <summary>
/// フォローセンターの一括レター PDF（サマリー ＋ 顧客別レター）を作る。
/// </summary>
public sealed class FollowUpCenterPdfExporter : IFollowUpCenterPdfExporter
{
    /// <summary>
    /// Family name under which the bundled files are registered; the context passes it on so every
    /// page renders in this face.
    /// </summary>
    private const string FontName = "WesternAstroMincho";
    /// <summary>
    /// File names looked up under resources/fonts beside the application binaries, one per weight.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Fonts must be registered before the document is generated, because the context built here
    /// refers to FontName.
    /// </summary>
    public FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request)
    {
        // Whitespace-only paths are rejected as well as null or empty ones. The exception names
        // the whole request, since the folder is one of its properties.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        Directory.CreateDirectory(request.OutputDirectory);

        var fontsRoot = Path.Combine(AppContext.BaseDirectory, "resources", "fonts");
        PdfFonts.EnsureRegistered(FontName, fontsRoot, BundledFontFiles);

        // A null Profile falls back to the default branding profile. The two trial-marking strings
        // travel in the context alongside request.IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        // Sums event counts across all letters; for example, letters holding 2, 0 and 4 events
        // give 6.
        var eventCount = request.Letters.Sum(l => l.Events.Count);

        var document = Document.Create(container =>
        {
            AddSummaryPage(container, ctx, request, eventCount);
            foreach (var letter in request.Letters)
            {
                AddLetterPage(container, ctx, request, letter);
            }
        });

        // The date comes from request.Today but the time part from the local clock, so exports
        // made on the same day differ by their seconds.
        var fileName = PdfReportComponents.MakeSafeFileName($"フォローセンター_{request.Today:yyyyMMdd}_{DateTime.Now:HHmmss}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);

        // Read back from the written file because a letter with many events can spill onto extra
        // pages, so the total may exceed Letters.Count + 1.
        var pageCount = PdfPageCounter.Count(path);
        var fileSize = new FileInfo(path).Length;

        return new FollowUpCenterPdfResult(
            path,
            fileSize,
            pageCount,
            request.Letters.Count,
            eventCount,
            DateTimeOffset.Now,
            $"フォローセンターを作成しました（フォロー対象 {request.Letters.Count} 名・検出 {eventCount} 件）。");
    }

    private static void AddSummaryPage(IDocumentContainer container, PdfReportContext ctx, FollowUpCenterPdfRequest request, int eventCount)
    {
        var p = ctx.Palette;
        // Pins the weekday abbreviation in the summary dates to Japanese, whatever the machine
        // culture.
        var jaJp = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    "フォローセンター",
                    $"{request.Today:yyyy年M月d日}〜{request.ToDate:yyyy年M月d日}（{request.Months}か月）の転機の目安");

                // Key column is fixed at 140pt and the value column takes the rest of the width.
                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(140);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", $"{request.Today:yyyy年M月d日} 〜 {request.ToDate:yyyy年M月d日}（{request.Months}か月）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "登録顧客数", $"{request.TotalCustomerCount} 名");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "フォロー対象", $"{request.Letters.Count} 名");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "検出した転機", $"{eventCount} 件");
                    // The creation date is the local clock, independent of request.Today.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                // Shows at most the first eight skipped names joined with ・; with ten skipped
                // names, eight are listed and " ほか）" closes the note instead of "）".
                if (request.SkippedCustomerNames.Count > 0)
                {
                    column.Item().PaddingTop(10).Text(
                            $"※ 生年月日が未登録／不正のため、{request.SkippedCustomerNames.Count}名を検出対象から除外しています" +
                            $"（{string.Join("・", request.SkippedCustomerNames.Take(8))}{(request.SkippedCustomerNames.Count > 8 ? " ほか）" : "）")}")
                        .FontSize(8.4f).FontColor(p.SubInk).LineHeight(1.5f);
                }

                column.Item().PaddingTop(16).Element(e => SectionTitle(e, ctx, "検出した転機の一覧"));

                // With no letters, the text distinguishes an empty customer register
                // (TotalCustomerCount == 0) from a period in which nothing was detected.
                if (request.Letters.Count == 0)
                {
                    column.Item().PaddingTop(8).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(14)
                        .Text(request.TotalCustomerCount == 0
                            ? "現在、登録されている顧客がいません。顧客をご登録いただくと、転機の検出とお便りの作成ができます。"
                            : "対象期間内に、フォローの目印になる転機（トランジットの成立・終了、進行月のサイン移動・月相の切替わり、誕生日）は見つかりませんでした。")
                        .FontSize(10.5f).LineHeight(1.6f);
                }
                else
                {
                    // Flattens every letter's events into one list ordered by date, then by
                    // customer name using ordinal comparison. OrderBy is stable, so rows that tie
                    // on both keep their letter order.
                    var rows = request.Letters
                        .SelectMany(l => l.Events)
                        .OrderBy(e => e.Date)
                        .ThenBy(e => e.CustomerName, StringComparer.Ordinal)
                        .ToList();

                    column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(74);
                            columns.RelativeColumn();
                            columns.ConstantColumn(70);
                            columns.RelativeColumn(1.6f);
                        });

                        // QuestPDF repeats a table header on each page the table spans, so long
                        // lists keep their column labels.
                        table.Header(header =>
                        {
                            foreach (var label in new[] { "日付", "お名前", "区分", "内容" })
                            {
                                header.Cell().Background(p.Navy).Padding(4)
                                    .Text(label).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                            }
                        });

                        for (var i = 0; i < rows.Count; i++)
                        {
                            var row = rows[i];
                            // Zebra striping: the first row (i = 0) is white, the second Washi,
                            // and so on.
                            var background = i % 2 == 1 ? p.Washi : "#FFFFFF";

                            table.Cell().Background(background).BorderBottom(.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(row.Date.ToString("yyyy/M/d(ddd)", jaJp)).FontSize(8.4f);
                            table.Cell().Background(background).BorderBottom(.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(row.CustomerName).FontSize(8.6f).SemiBold().FontColor(p.Navy);
                            table.Cell().Background(background).BorderBottom(.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(row.Kind).FontSize(8.4f);
                            table.Cell().Background(background).BorderBottom(.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(row.Title).FontSize(8.2f).FontColor(p.SubInk);
                        }
                    });
                }

                // This note appears on the summary whether or not any events were found.
                column.Item().PaddingTop(10)
                    .Text("※ トランジットの成立・終了、進行月のサイン移動・進行月相の切替わり、誕生日のみを示すもので、吉凶を断定するものではありません。")
                    .FontSize(8.2f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Each call adds its own page section, so every letter starts on a fresh page even when the
    /// previous one overflowed.
    /// </summary>
    private static void AddLetterPage(IDocumentContainer container, PdfReportContext ctx, FollowUpCenterPdfRequest request, FollowUpLetterInput letter)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                // The month in the heading comes from the local clock, not from request.Today.
                PdfReportComponents.AddHeading(column, ctx, "フォローレター", $"{letter.CustomerName} 様　{DateTime.Now:yyyy年M月}");

                column.Item().PaddingTop(12).Text(letter.Greeting)
                    .FontSize(10.2f).LineHeight(1.55f);

                column.Item().PaddingTop(14).Element(e => SectionTitle(e, ctx, "現在の状態"));
                column.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text(letter.CurrentStatusLine)
                    .FontSize(10.2f).FontColor(p.Ink);

                column.Item().PaddingTop(14).Element(e => SectionTitle(e, ctx, "運気の変わり目のご案内"));
                // Events are listed in the order the letter supplies them; unlike the summary, no
                // sorting happens here.
                column.Item().PaddingTop(6).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(76);
                        columns.ConstantColumn(80);
                        columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        foreach (var label in new[] { "時期", "区分", "内容" })
                        {
                            header.Cell().Background(p.Navy).Padding(4)
                                .Text(label).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                        }
                    });

                    // An empty Events list leaves only the header row in this table.
                    for (var i = 0; i < letter.Events.Count; i++)
                    {
                        var e = letter.Events[i];
                        var background = i % 2 == 1 ? p.Washi : "#FFFFFF";

                        table.Cell().Background(background).BorderBottom(.6f).BorderColor(p.Line).Padding(4)
                            .Text(e.Date.ToString("M/d")).FontSize(9);
                        table.Cell().Background(background).BorderBottom(.6f).BorderColor(p.Line).Padding(4)
                            .Text(e.Kind).FontSize(9).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(background).BorderBottom(.6f).BorderColor(p.Line).Padding(4)
                            .Text(e.Title).FontSize(9);
                    }
                });

                column.Item().PaddingTop(6)
                    .Text("※ 変わり目の時期のみをお知らせするもので、吉凶を断定するものではありません。詳しくは改めての鑑定でご案内いたします。")
                    .FontSize(8.4f).FontColor(p.SubInk);

                column.Item().PaddingTop(16).Text(letter.Closing)
                    .FontSize(10.2f).LineHeight(1.55f);

                // The same request-wide disclaimer closes every letter.
                column.Item().PaddingTop(10).Text(request.Disclaimer)
                    .FontSize(8.2f).FontColor(p.SubInk).LineHeight(1.45f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Draws a 4pt Enji bar, an 8pt gap and the bold title in one row, with a thin Line-coloured
    /// rule underneath. Both the summary and the letters use it so their section headings match.
    /// </summary>
    private static void SectionTitle(IContainer container, PdfReportContext ctx, string title)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.ConstantItem(4).Background(ctx.Palette.Enji);
                row.ConstantItem(8);
                row.RelativeItem().Text(title).FontSize(11.5f).Bold().FontColor(ctx.Palette.Enji);
            });
            col.Item().PaddingTop(3).LineHorizontal(0.6f).LineColor(ctx.Palette.Line);
        });
    }
}
