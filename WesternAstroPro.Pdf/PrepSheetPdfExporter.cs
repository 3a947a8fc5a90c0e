/*
 * Writes the reading-preparation sheet for one day into the requested output folder: a schedule
 * page listing the day's appointments in time order, then one sheet per appointment with what to
 * check first, the chart and the sky on that day, the changes since the previous session and the
 * memos. Export validates the folder, registers the bundled fonts and builds one shared
 * PdfReportContext; the page count and size are read back from the written file.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;

namespace WesternAstroPro.Pdf;

/// <summary>
/// 鑑定準備シート PDF（当日の予約一覧 ＋ 予約ごとの準備シート）を作る。
/// </summary>
public sealed class PrepSheetPdfExporter : IPrepSheetPdfExporter
{
    /// <summary>
    /// Family name under which the bundled fonts are registered, and the same name is handed to
    /// PdfReportContext, so the two uses must stay identical.
    /// </summary>
    private const string FontName = "WesternAstroMincho";
    /// <summary>
    /// Three weights of one typeface, looked up by file name in resources/fonts under
    /// AppContext.BaseDirectory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    public PrepSheetPdfResult Export(PrepSheetPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists, so GeneratePdf below always has a folder to write into.
        Directory.CreateDirectory(request.OutputDirectory);
        // Registration comes before GeneratePdf, which lays out all text in FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // A null Profile falls back to the default branding profile, and the theme id goes through
        // the premium resolver, which also passes through ids of the shared themes; the two sample
        // labels travel with IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        // The appointment list comes newest first; the sheet follows the day from morning on.
        var entries = request.Entries.OrderBy(e => e.ScheduledAt).ToList();
        // Document.Create only stores this callback; the pages are composed when GeneratePdf runs,
        // the schedule first and then one section per entry in the sorted order.
        var document = Document.Create(container =>
        {
            AddSchedulePage(container, ctx, request.TargetDate, entries);
            foreach (var entry in entries)
            {
                AddEntryPage(container, ctx, entry);
            }
        });

        // Only the file name goes through MakeSafeFileName, not the folder; the HHmmss of the
        // current time keeps exports of the same target date made at different seconds apart.
        var path = Path.Combine(request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName($"鑑定準備シート_{request.TargetDate:yyyyMMdd}_{DateTime.Now:HHmmss}.pdf"));
        document.GeneratePdf(path);
        // The page count is read back from the file because an entry whose content overflows takes
        // more than one printed page, so it can exceed entries.Count + 1.
        var pageCount = PdfPageCounter.Count(path);
        return new PrepSheetPdfResult(path, new FileInfo(path).Length, pageCount, DateTimeOffset.Now,
            $"鑑定準備シート（{request.TargetDate:yyyy年M月d日}・予約 {entries.Count} 件）を作成しました。");
    }

    private static void AddSchedulePage(IDocumentContainer container, PdfReportContext ctx, DateOnly date, IReadOnlyList<PrepSheetEntry> entries)
    {
        var p = ctx.Palette;
        // Fixed ja-JP culture, so "ddd" prints the Japanese weekday whatever the machine's culture
        // is.
        var jaJp = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "鑑定準備シート", $"{date.ToString("yyyy年M月d日(ddd)", jaJp)}の予約 {entries.Count} 件");
                // With no appointments, a notice box replaces the table; the return only leaves
                // the column callback, so the footer is still added.
                if (entries.Count == 0)
                {
                    column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(14)
                        .Text("この日の予約はありません。").FontSize(10.5f);
                    return;
                }

                // Time gets a fixed 52 pt, and the remaining width is split 1 : 1 : 1.6, so the
                // memo column receives 1.6/3.6 of it, about 44 %.
                column.Item().PaddingTop(12).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(52);
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn(1.6f);
                    });
                    // QuestPDF repeats a table header on every page the table spans.
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "時刻", "お名前", "テーマ", "予約メモ" })
                        {
                            header.Cell().Background(p.Navy).Padding(4).Text(label).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    // Each entry adds four cells, filling one row left to right, so the cell order
                    // must match the header labels.
                    foreach (var e in entries)
                    {
                        // LocalDateTime converts the stored offset to the machine's time zone
                        // before formatting.
                        table.Cell().BorderBottom(.6f).BorderColor(p.Line).Padding(4).Text($"{e.ScheduledAt.LocalDateTime:HH:mm}").FontSize(9);
                        table.Cell().BorderBottom(.6f).BorderColor(p.Line).Padding(4).Text($"{e.CustomerName} 様").FontSize(9).SemiBold().FontColor(p.Navy);
                        table.Cell().BorderBottom(.6f).BorderColor(p.Line).Padding(4).Text(e.Theme).FontSize(9);
                        table.Cell().BorderBottom(.6f).BorderColor(p.Line).Padding(4).Text(e.Memo).FontSize(8.4f).FontColor(p.SubInk);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// One page section per appointment; empty chart lines (no customer or birth date matched) are
    /// shown as a dash, with the notice that explains why at the top.
    /// </summary>
    private static void AddEntryPage(IDocumentContainer container, PdfReportContext ctx, PrepSheetEntry entry)
    {
        var p = ctx.Palette;
        // Null, empty and whitespace-only text all print as "—".
        static string OrDash(string text) => string.IsNullOrWhiteSpace(text) ? "—" : text;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The same local-time conversion as on the schedule page, so the times on both
                // pages agree.
                PdfReportComponents.AddHeading(column, ctx, $"{entry.CustomerName} 様",
                    $"{entry.ScheduledAt.LocalDateTime:yyyy年M月d日 HH:mm}　テーマ：{OrDash(entry.Theme)}");

                // The notice box appears only when there is at least one notice.
                if (entry.Notices.Count > 0)
                {
                    column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Enji).Padding(10).Column(box =>
                    {
                        box.Item().Text("確認事項").FontSize(10).Bold().FontColor(p.Enji);
                        foreach (var notice in entry.Notices)
                        {
                            box.Item().PaddingTop(3).Text("・" + notice).FontSize(9.2f).LineHeight(1.45f);
                        }
                    });
                }

                column.Item().PaddingTop(14).Element(e => PdfReportComponents.SectionHeading(e, ctx, "出生図と当日の星回り"));
                AddKeyValueTable(column, ctx,
                    ("出生図", OrDash(entry.ChartLine)), ("トランジット", OrDash(entry.TransitLine)), ("進行の月", OrDash(entry.ProgressedMoonLine)));

                column.Item().PaddingTop(14).Element(e => PdfReportComponents.SectionHeading(e, ctx, "前回の鑑定から"));
                // PreviousSessionLine is printed as given, without the dash fallback used for the
                // chart lines.
                column.Item().PaddingTop(6).Text(entry.PreviousSessionLine).FontSize(9.8f);
                foreach (var change in entry.SinceLastChanges)
                {
                    column.Item().PaddingTop(3).PaddingLeft(8).Text("・" + change).FontSize(9).FontColor(p.Ink);
                }

                column.Item().PaddingTop(14).Element(e => PdfReportComponents.SectionHeading(e, ctx, "メモ"));
                // Only the booking memo goes through OrDash; NoteLine is passed to the row as it
                // is.
                AddKeyValueTable(column, ctx, ("予約メモ", OrDash(entry.Memo)), ("鑑定メモ", entry.NoteLine));
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Key column fixed at 110 pt with the value taking the rest; rows appear in the order of the
    /// arguments.
    /// </summary>
    private static void AddKeyValueTable(ColumnDescriptor column, PdfReportContext ctx, params (string Key, string Value)[] rows)
    {
        column.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(110);
                columns.RelativeColumn();
            });
            foreach (var (key, value) in rows)
            {
                PdfReportComponents.AddKeyValueRow(table, ctx, key, value);
            }
        });
    }
}
