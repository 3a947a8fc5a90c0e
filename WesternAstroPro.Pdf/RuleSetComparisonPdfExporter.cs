/*
 * Renders a rule-set comparison as an A4 PDF and writes it to disk. Export checks the request,
 * registers the bundled font, and builds one PdfReportContext that every page uses. It treats
 * entries[0] as the baseline. The five page builders are then called in a fixed order, each adding
 * one page. The comparison pages send every value cell through Cell, which highlights any string
 * that differs from the baseline's value in the same column. After the file is written, it is read
 * back to get the real page count and size for the result.
 */
using System.IO;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WesternAstroPro.Application.Operations;

using QColors = QuestPDF.Helpers.Colors;

namespace WesternAstroPro.Pdf;

/// <summary>
/// 流派設定を変えて比較表の PDF を直接生成する（A4 縦 5 ページ）。
/// 構成: 表紙 → 比較表(天体配置を除く) → 比較表(天体配置) → 差分解説 → 免責。
/// 基準(entries[0])と異なるセルは淡い金色でハイライトする。
/// </summary>
public sealed class RuleSetComparisonPdfExporter : IRuleSetComparisonPdfExporter
{
    /// <summary>
    /// Font family name that the bundled Mincho files are registered under. It is passed into the
    /// context so every page's text uses it.
    /// </summary>
    private const string FontName = "WesternAstroMincho";

    private const bool IsPremiumBuild = true;

    /// <summary>基準との差分セルを淡い金色で着色する。</summary>
    private const string DiffHighlight = "#F6DE9E";

    /// <summary>
    /// Files loaded from resources/fonts under the application base directory when the font is
    /// registered in Export.
    /// </summary>
    private static readonly string[] BundledFontFiles =
        ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];

    /// <summary>10天体の列名。</summary>
    private static readonly string[] TenPlanetLabels =
        ["太陽", "月", "水星", "金星", "火星", "木星", "土星", "天王星", "海王星", "冥王星"];

    /// <summary>
    /// Builds the whole report and returns its path, byte size, measured page count, a creation
    /// timestamp and a short memo giving the number of rule sets.
    /// </summary>
    public RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request)
    {
        // Whitespace-only values are rejected the same way as empty ones, because the name appears
        // in the file name, the cover and the closing text.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        // An empty list is rejected here because entries[0] is the baseline. Without this check
        // the indexing below would throw.
        if (request.Entries.Count == 0)
            throw new ArgumentException("At least one rule set entry is required.", nameof(request));

        // Creates the folder and any missing parents. It does nothing if the folder already
        // exists, so output can go to a new path.
        Directory.CreateDirectory(request.OutputDirectory);
        // Registration happens before the document is built, because every page's text style
        // refers to FontName.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // If the request has no branding profile, the default one supplies the palette source and
        // the disclaimer text.
        var profile = request.Profile ?? WesternAstroBranding.DefaultProfile;
        // The trial flag and the two trial strings are passed through unchanged. What they look
        // like on the page is decided by the context and the shared components, not here.
        var ctx = new PdfReportContext(
            profile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        var entries = request.Entries;
        // The caller's order sets the reference. Whichever entry comes first is never highlighted
        // and is what every other row is measured against.
        var baseline = entries[0];

        // The pages come out in the order of these calls: cover, angles, house placement,
        // explanations, closing.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, baseline);
            AddAnglesPage(container, ctx, entries, baseline);
            AddHousePlacementPage(container, ctx, entries, baseline);
            AddExplanationPage(container, ctx, entries, baseline);
            AddClosingPage(container, ctx, request);
        });

        // The name combines the customer name and a local timestamp to the second. Two exports for
        // the same customer in the same second therefore get the same path.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_流派比較レポート.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);
        // The page count is read back from the written file instead of being assumed to be five.
        // The explanation blocks can push content onto extra pages when there are many rule sets.
        var pageCount = PdfPageCounter.Count(path);
        var sizeBytes = new FileInfo(path).Length;
        var memo = $"流派比較レポート（{entries.Count}流派）を作成しました。";
        // This timestamp is taken after the file is written, so it can differ slightly from the
        // one in the file name and the cover date.
        return new RuleSetComparisonPdfResult(path, sizeBytes, pageCount, DateTimeOffset.Now, memo);
    }

    // ─── ページ1: 表紙 ──────────────────────────────────

    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        RuleSetComparisonPdfRequest request,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(
                    column, ctx, "流派比較レポート",
                    $"{request.CustomerName} 様　同一の生年月日・出生時刻・出生地を{request.Entries.Count}流派で計算した監査資料");

                // Two-column key/value table with a fixed 120-point label column. The value column
                // takes the remaining width.
                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較する流派の数", $"{request.Entries.Count} 流派");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較の基準", $"{baseline.DisplayName}（{baseline.Category}）");
                    // The cover date is read from the local clock at render time, separately from
                    // the file-name timestamp.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                // Lists every entry, baseline included, numbered from 1 in request order.
                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(28);
                        columns.RelativeColumn(1.1f);
                        columns.ConstantColumn(56);
                        columns.RelativeColumn(2.2f);
                    });

                    table.Header(header =>
                    {
                        foreach (var h in new[] { "No", "流派名", "区分", "特徴" })
                        {
                            header.Cell()
                                .Background(p.Navy)
                                .Padding(5)
                                .Text(h)
                                .FontColor(QColors.White)
                                .FontSize(8.8f)
                                .SemiBold();
                        }
                    });

                    for (var i = 0; i < request.Entries.Count; i++)
                    {
                        var e = request.Entries[i];
                        // Zebra striping: even indexes are white and odd indexes get the Washi
                        // tint, so the first row is always white.
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text((i + 1).ToString()).FontSize(8.6f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(e.DisplayName).FontSize(9f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(e.Category).FontSize(8.4f).FontColor(p.SubInk);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(e.Description).FontSize(7.8f).FontColor(p.SubInk);
                    }
                });

                // Fixed explanatory note in a framed, tinted box below the tables.
                column.Item().PaddingTop(14).Background(p.Washi)
                    .Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本レポートは、同じ生年月日・出生時刻・出生地を複数の流派（黄道帯・ハウス方式・アスペクト範囲等のプリセット）で計算し、結果の違いを比べるための監査資料です。どの流派が優れているかを示すものではなく、西洋占星術の各流派が前提とする計算条件の違いをご確認いただくためのものです。")
                    .FontSize(9.6f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ─── ページ2: 比較表（ASC / MC / ハウス方式 / アスペクト設定） ─

    private static void AddAnglesPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "比較表　ASC・MC・ハウス方式", $"基準＝{baseline.DisplayName}。基準と異なるセルを淡色でハイライトしています");

                // Sets a shared 1.3 line height for all text in the table so that wrapped labels
                // keep even spacing.
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(1.4f);
                    });

                    table.Header(header =>
                    {
                        foreach (var h in new[] { "流派", "ASC", "MC", "ハウス方式", "アスペクト設定" })
                        {
                            header.Cell()
                                .Background(p.Navy)
                                .Padding(5)
                                .Text(h)
                                .FontColor(QColors.White)
                                .FontSize(8.6f)
                                .SemiBold();
                        }
                    });

                    // The baseline row is compared with itself, so its cells are never
                    // highlighted. Only later rows can show the highlight colour.
                    for (var i = 0; i < entries.Count; i++)
                    {
                        var entry = entries[i];
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5)
                            .Text(entry.DisplayName).FontSize(9f).SemiBold().FontColor(p.Navy);
                        // Strings are compared ordinally and case-sensitively. Any difference in
                        // formatting, such as spacing or the notation of degrees, counts as a
                        // difference even if the position is the same.
                        Cell(table, p, bg, entry.Asc, entry.Asc != baseline.Asc);
                        Cell(table, p, bg, entry.Mc, entry.Mc != baseline.Mc);
                        // Only the house system column is centred. The ASC and MC cells stay
                        // left-aligned.
                        Cell(table, p, bg, entry.HouseSystemLabel, entry.HouseSystemLabel != baseline.HouseSystemLabel, align: true);
                        // The aspect label uses a 7.8-point font instead of Cell's default of 8.6.
                        Cell(table, p, bg, entry.AspectProfileLabel, entry.AspectProfileLabel != baseline.AspectProfileLabel, fontSize: 7.8f);
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("※ 黄道帯（トロピカル／サイデリアル）、ハウス方式（プラシダス／ホールサイン／イコール／コッホ等）、アスペクトのオーブ設定・マイナーアスペクトの採否といった計算条件の違いが、ASC・MCの結果の差として現れます。")
                    .FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ─── ページ3: 比較表（天体のハウス配置） ────────────────

    private static void AddHousePlacementPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "比較表　天体のハウス配置", $"基準＝{baseline.DisplayName}。基準と異なるセルを淡色でハイライトしています");

                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
                {
                    // One 1.6-weight column for the rule-set name, then ten equal columns. That
                    // gives eleven in total, which must match the eleven cells written per row
                    // below.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.6f);
                        for (var i = 0; i < TenPlanetLabels.Length; i++)
                            columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        header.Cell().Background(p.Navy).Padding(4).Text("流派").FontColor(QColors.White).FontSize(7.6f).SemiBold();
                        foreach (var label in TenPlanetLabels)
                        {
                            header.Cell().Background(p.Navy).Padding(3).AlignCenter().Text(label)
                                .FontColor(QColors.White).FontSize(7.2f).SemiBold();
                        }
                    });

                    // Each row writes exactly eleven cells: the name plus one per planet. This
                    // keeps the table grid aligned even when a label list is short.
                    for (var row = 0; row < entries.Count; row++)
                    {
                        var entry = entries[row];
                        var bg = row % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(entry.DisplayName).FontSize(7.8f).SemiBold().FontColor(p.Navy);
                        // The column count always comes from TenPlanetLabels, not from the entry.
                        // Labels past the tenth are not shown, and missing ones become "―".
                        for (var col = 0; col < TenPlanetLabels.Length; col++)
                        {
                            var value = col < entry.PlanetHouseLabels.Count ? entry.PlanetHouseLabels[col] : "―";
                            // Short lists are padded the same way on both sides. If an entry has 7
                            // labels and the baseline has 10, columns 8 to 10 show "―" against
                            // real values and are highlighted. If both lists are short, "―" equals
                            // "―" and those cells stay plain.
                            var baselineValue = col < baseline.PlanetHouseLabels.Count ? baseline.PlanetHouseLabels[col] : "―";
                            Cell(table, p, bg, value, value != baselineValue, align: true, fontSize: 7.4f);
                        }
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("※ ハウス方式が変わると、天体そのものの位置（サイン・度数）は変わらなくても、どのハウスに入るかが変わることがあります。出生時刻が不明な場合は「―」と表示します。")
                    .FontSize(8.2f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ─── ページ4: 差分解説 ────────────────────────────────

    private static void AddExplanationPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        // Filters by RuleSetId rather than by position. Any later entry that reuses the baseline's
        // id is left out of the per-entry blocks as well as the baseline itself.
        var others = entries.Where(e => e.RuleSetId != baseline.RuleSetId).ToList();
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "流派差の解説", "どの計算条件の違いが、それぞれの流派の結果の違いを生んでいるか");

                // The baseline is described once here, above the blocks for the other entries.
                column.Item().PaddingTop(4)
                    .Text($"基準（{baseline.DisplayName}）：{baseline.Description}")
                    .FontSize(9.4f).LineHeight(1.6f).FontColor(p.SubInk);

                foreach (var entry in others)
                {
                    // ShowEntire keeps each rule set's block together on one page. A block that
                    // does not fit moves whole to a new page, which can raise the final page
                    // count.
                    column.Item().PaddingTop(12).ShowEntire().Column(block =>
                    {
                        block.Item().Row(row =>
                        {
                            // Draws a 5-point coloured bar, then an 8-point empty gap before the
                            // title text.
                            row.ConstantItem(5).Background(p.Enji);
                            row.ConstantItem(8);
                            row.RelativeItem().Text(entry.DisplayName + "（" + entry.Category + "）")
                                .FontSize(10.5f).Bold().FontColor(p.Navy);
                        });
                        block.Item().PaddingTop(4).Text(entry.Description).FontSize(9.2f).LineHeight(1.6f).FontColor(p.Ink);
                        // The difference memo text is shown as given, after a fixed label.
                        block.Item().PaddingTop(3).Text("基準との差分　" + entry.DifferenceMemo).FontSize(8.6f).FontColor(p.SubInk);
                    });
                }

                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text("上記の説明は、各流派が採用している計算条件（黄道帯・ハウス方式・アスペクトのオーブ・マイナーアスペクトの採否）の違いに基づくものです。設定軸そのものはすべての流派で共通しており、選ぶ値が異なるために結果が変わります。")
                    .FontSize(8.8f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ─── ページ5: 免責事項 ────────────────────────────────

    private static void AddClosingPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        RuleSetComparisonPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // Passing null as the subtitle makes the heading show only its title.
                PdfReportComponents.AddHeading(column, ctx, "免責事項・ご利用にあたって", null);

                column.Item().PaddingTop(12)
                    .Text($"本レポートは、{request.CustomerName} 様の同一の生年月日・出生時刻・出生地を複数の流派（計算条件のプリセット）で計算し、違いが生じる項目を並べただけの監査資料です。流派の優劣を判定・保証するものではなく、前提の違いをご確認いただくための資料です。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11f).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, then a fixed line about copying, separated
                // by a line break.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ─── 共通セル描画 ──────────────────────────────────

    private static void Cell(
        TableDescriptor table, PdfPalette p, string zebraBg, string value, bool isDiff,
        bool align = false, float fontSize = 8.6f)
    {
        // The highlight replaces the zebra background instead of blending with it, so a differing
        // cell looks the same in odd and even rows.
        var bg = isDiff ? DiffHighlight : zebraBg;
        var cell = table.Cell()
            .Background(bg)
            .BorderBottom(0.7f)
            .BorderColor(p.Line)
            .Padding(5);
        // AlignCenter returns a new container, so the result is assigned back. If it were not, the
        // text would go into the unaligned cell.
        if (align) cell = cell.AlignCenter();
        // Text colour follows the same flag: Enji for differing values and Ink for values that
        // match the baseline.
        cell.Text(value).FontSize(fontSize).FontColor(isDiff ? p.Enji : p.Ink);
    }
}
