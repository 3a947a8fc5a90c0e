/*
 * Builds a client's difference report as a PDF: a cover page, a timeline of turning points since
 * the last reading, a timeline of those due in the next six months, and a closing page with the
 * disclaimer. Export checks the request, prepares the output folder and the bundled font, and
 * packs the branding profile, trial flag, font and design theme into one PdfReportContext. Every
 * page builder reads its palette and layout from that context. Each Add...Page method adds its
 * pages to the QuestPDF container in a fixed order and draws its own footer. Once the file is
 * written, Export reads the page count and size back from disk and returns them with a summary
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FortuneKit.Pdf;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WesternAstroPro.Pdf;

public sealed class DiffReportPdfExporter : IDiffReportPdfExporter
{
    /// <summary>
    /// The bundled files are registered under this family name, and the same name goes into the
    /// context that the pages read, so the two uses must stay identical.
    /// </summary>
    private const string FontName = "WesternAstroMincho";
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// These files are looked up in resources/fonts under the application's base directory on every
    /// export.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    /// <summary>
    /// Both required fields are checked before anything touches the disk. Null, empty or
    /// whitespace-only values throw an ArgumentException that names the request parameter.
    /// </summary>
    public DiffReportPdfResult Export(DiffReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists, so repeated exports to one folder need no extra check.
        Directory.CreateDirectory(request.OutputDirectory);

        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // A null Profile falls back to the default branding. The theme is resolved from the
        // request's id. The two trial strings are stored here for the shared components to use
        // when IsTrial is set.
        PdfReportContext context = new(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            trialWatermark: "体験版　SAMPLE",
            trialFooter: "【体験版・SAMPLE】 ");

        // The order of the calls below sets the page order: cover, since-last timeline, upcoming
        // timeline, closing. The empty-list message for the first timeline depends on
        // HasPriorReading: with a prior reading it says no changes occurred, and without one it
        // explains that today is the baseline.
        Document document = Document.Create(container =>
        {
            AddCoverPage(container, context, request);

            // 前回鑑定日 → 本日（基準日が無ければ本日時点のみ）
            AddTimelinePage(
                container,
                context,
                "前回鑑定からの変わり目",
                BuildSinceLastSubtitle(request),
                request.SinceLastEvents,
                request.HasPriorReading
                    ? "この期間に運気の変わり目はありませんでした。"
                    : "前回の鑑定日を特定できなかったため、本日時点を基準にしています。次ページに今後6か月の変わり目予定を掲載しています。");

            // The window runs from ToDate to ToDate.AddMonths(6). AddMonths clamps to the end of a
            // shorter month, so a start on the 31st ends on the 30th when the target month has
            // only 30 days.
            AddTimelinePage(
                container,
                context,
                "今後6か月の変わり目予定",
                $"{request.ToDate:yyyy年M月d日}〜{request.ToDate.AddMonths(6):yyyy年M月d日}",
                request.UpcomingEvents,
                "この期間に運気の変わり目の予定はありません。");

            AddClosingPage(container, context, request);
        });

        // The name joins the customer name, the local time to the second and a fixed suffix. The
        // whole string goes through MakeSafeFileName before it is combined with the folder,
        // because the customer name is free text.
        string fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_差分レポート.pdf");
        string filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);

        // Pages are counted from the written file rather than assumed to be four, because a long
        // event table flows onto further pages.
        int pageCount = PdfPageCounter.Count(filePath);
        long fileSize = new FileInfo(filePath).Length;

        // This timestamp is taken after generation, separately from the one in the file name, so
        // the two can differ. The message shows the sum of both lists; for example, 3 past and 5
        // upcoming events give 8.
        return new DiffReportPdfResult(
            filePath,
            fileSize,
            pageCount,
            DateTimeOffset.Now,
            $"差分レポートを作成しました（変わり目 {request.SinceLastEvents.Count + request.UpcomingEvents.Count} 件）。");
    }

    /// <summary>
    /// FromDate is shown only when HasPriorReading is true. The cover page applies the same test,
    /// so both places agree on whether the date is known.
    /// </summary>
    private static string BuildSinceLastSubtitle(DiffReportPdfRequest request)
        => request.HasPriorReading
            ? $"{request.FromDate:yyyy年M月d日}〜{request.ToDate:yyyy年M月d日}"
            : "前回の鑑定日を特定できなかったため、本日を基準にしています";

    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext context,
        DiffReportPdfRequest request)
    {
        PdfPalette p = context.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, context);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(
                    column,
                    context,
                    "リピーター差分レポート",
                    "前回鑑定からの運気の変わり目と、今後の変わり目予定");

                // The label column is fixed at 120 points and the value column takes the rest of
                // the page width. Each AddKeyValueRow call adds one row in the order written.
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(
                        table,
                        context,
                        "お名前",
                        request.CustomerName + " 様");

                    PdfReportComponents.AddKeyValueRow(
                        table,
                        context,
                        "基準日（前回鑑定日）",
                        request.HasPriorReading
                            ? $"{request.FromDate:yyyy年M月d日}"
                            : "特定できず（本日を基準）");

                    PdfReportComponents.AddKeyValueRow(
                        table,
                        context,
                        "作成日",
                        $"{request.ToDate:yyyy年M月d日}");

                    PdfReportComponents.AddKeyValueRow(
                        table,
                        context,
                        "前回からの変わり目",
                        $"{request.SinceLastEvents.Count} 件");

                    PdfReportComponents.AddKeyValueRow(
                        table,
                        context,
                        "今後6か月の変わり目予定",
                        $"{request.UpcomingEvents.Count} 件");
                });

                // This boxed note explains that only the timing of transits and progressed-moon
                // changes is listed, not their meaning. Its colours come from the theme palette.
                column.Item()
                    .PaddingTop(20)
                    .Background(p.Washi)
                    .Border(1)
                    .BorderColor(p.Line)
                    .Padding(12)
                    .Text(
                        "本レポートは、トランジット（運行天体のネイタルへの働きかけ）の成立・終了、"
                        + "進行の月のサイン移動・月相の切替わりの時期だけをまとめたものです。"
                        + "吉凶を断定するものではなく、次回の鑑定でお話しする話題の目印としてご活用ください。")
                    .FontSize(9.8f)
                    .LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, context);
        });
    }

    /// <summary>
    /// Both timelines share this method, and only the title, subtitle, event list and empty message
    /// change. The list is read by index and must not be null.
    /// </summary>
    private static void AddTimelinePage(
        IDocumentContainer container,
        PdfReportContext context,
        string title,
        string subtitle,
        IReadOnlyList<WesternAstroChangeEvent> events,
        string emptyMessage)
    {
        PdfPalette p = context.Palette;
        // Fixing ja-JP makes the "ddd" in the date format print a Japanese weekday abbreviation
        // whatever the machine's culture.
        CultureInfo jaJp = CultureInfo.GetCultureInfo("ja-JP");

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, context);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, context, title, subtitle);

                if (events.Count == 0)
                {
                    column.Item()
                        .PaddingTop(14)
                        .Background(p.Washi)
                        .Border(1)
                        .BorderColor(p.Line)
                        .Padding(12)
                        .Text(emptyMessage)
                        .FontSize(10)
                        .LineHeight(1.6f);
                    // This return leaves only the column lambda, so an empty page skips the table
                    // and the footnote but still gets its footer below.
                    return;
                }

                column.Item()
                    .PaddingTop(10)
                    .DefaultTextStyle(x => x.LineHeight(1.35f))
                    .Table(table =>
                    {
                        // Date and category get fixed 78-point columns. The remaining width is
                        // split 1.1 to 1.6 between the title and the detail.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(78);
                            columns.ConstantColumn(78);
                            columns.RelativeColumn(1.1f);
                            columns.RelativeColumn(1.6f);
                        });

                        table.Header(header =>
                        {
                            // QuestPDF fills table cells left to right in the order they are
                            // added. This header order must therefore match the four cells each
                            // row adds below.
                            string[] columnNames = ["日付", "区分", "内容", "補足"];

                            foreach (string name in columnNames)
                            {
                                header
                                    .Cell()
                                    .Background(p.Navy)
                                    .Padding(4)
                                    .Text(name)
                                    .FontSize(8.8f)
                                    .SemiBold()
                                    .FontColor(Colors.White);
                            }
                        });

                        for (int i = 0; i < events.Count; i++)
                        {
                            WesternAstroChangeEvent item = events[i];
                            // Odd indexes get the washi tint and even ones white, so i=0 is white
                            // and i=1 is tinted. This gives alternating stripes that start with a
                            // white row.
                            string rowBackground = i % 2 == 1 ? p.Washi : "#FFFFFF";

                            // Exactly four cells are added per event, in column order. A missing
                            // or extra cell would shift every later row out of its columns.
                            table.Cell()
                                .Background(rowBackground)
                                .BorderBottom(0.6f)
                                .BorderColor(p.Line)
                                .Padding(3.5f)
                                .Text(item.Date.ToString("yyyy/M/d(ddd)", jaJp))
                                .FontSize(8.6f);

                            table.Cell()
                                .Background(rowBackground)
                                .BorderBottom(0.6f)
                                .BorderColor(p.Line)
                                .Padding(3.5f)
                                .Text(item.Category)
                                .FontSize(8.4f)
                                .SemiBold()
                                .FontColor(p.Navy);

                            table.Cell()
                                .Background(rowBackground)
                                .BorderBottom(0.6f)
                                .BorderColor(p.Line)
                                .Padding(3.5f)
                                .Text(item.Title)
                                .FontSize(8.6f);

                            table.Cell()
                                .Background(rowBackground)
                                .BorderBottom(0.6f)
                                .BorderColor(p.Line)
                                .Padding(3.5f)
                                .Text(item.Detail)
                                .FontSize(8.3f)
                                .FontColor(p.SubInk);
                        }
                    });

                // The footnote follows the table and is reached only when at least one event
                // exists.
                column.Item()
                    .PaddingTop(8)
                    .Text("※ トランジットの成立・終了、進行の月のサイン移動・月相の切替わりの時期のみを示すもので、吉凶を断定するものではありません。")
                    .FontSize(8.6f)
                    .FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, context);
        });
    }

    private static void AddClosingPage(
        IDocumentContainer container,
        PdfReportContext context,
        DiffReportPdfRequest request)
    {
        PdfPalette p = context.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, context);

            page.Content().Column(column =>
            {
                // A null subtitle is passed, so this heading has only a title.
                PdfReportComponents.AddHeading(column, context, "ご利用にあたって", null);

                // The customer's name is built into the opening sentence, so this text changes
                // with every report.
                column.Item()
                    .PaddingTop(12)
                    .Text($"本レポートは、{request.CustomerName} 様の運気の変わり目の時期を、"
                          + "ネイタルチャートの判定を変えずに機械的に並べたものです。"
                          + "西洋占星術の枠内での目安であり、将来を保証するものではありません。"
                          + "次回の鑑定・ご相談の参考としてご活用ください。")
                    .FontSize(10.5f)
                    .LineHeight(1.65f);

                column.Item()
                    .PaddingTop(18)
                    .Text("免責事項")
                    .FontSize(11)
                    .SemiBold()
                    .FontColor(p.Enji);

                // The profile's disclaimer comes first, then a fixed line against copying on its
                // own line after the newline.
                column.Item()
                    .PaddingTop(4)
                    .Text(context.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f)
                    .LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, context);
        });
    }
}
