/*
 * Builds a two-page life-map PDF (a cover page and a theme-by-year grid of symbols) from a
 * client's chart and a list of years, and saves it to the requested folder. Export checks the
 * request, registers the bundled fonts and sorts the years. It then asks the engine for per-year
 * snapshots, turns them into theme scores, and composes both pages with QuestPDF. Layout or
 * generation failures and write failures come back as a result with an empty path and zero size
 * and page count instead of throwing. Only missing input throws.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Pdf;

/// <summary>
/// テーマ別ライフマップのPDFエクスポーター。
///
/// 表紙と、テーマ×年の一覧表の2ページを出力する。
/// - 年の刻みを検出し、一定で2年以上のときだけ見出しで明示する。
/// - PDFの作成・保存に失敗したときは失敗の結果を返し、保存途中のファイルは掃除する。
///
/// 文言は「流れの目安」「整え時の可能性」を維持し、出来事の断定に使わない。
/// </summary>
public sealed class LifeMapPdfExporter : ILifeMapPdfExporter
{
    /// <summary>
    /// Supplies the per-year snapshots for the main chart and, when both are given, for each of the
    /// two compatibility charts.
    /// </summary>
    private readonly IWesternAstroCalculationEngine engine;
    /// <summary>
    /// The same name is used to register the fonts and is passed into the report context, so the
    /// two stay in step.
    /// </summary>
    private const string FontName = "WesternAstroMincho";
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// These files are looked up in resources/fonts under the application's base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    };

    public LifeMapPdfExporter(IWesternAstroCalculationEngine engine)
    {
        this.engine = engine;
    }

    /// <summary>
    /// Missing name, folder or years throw ArgumentException. Any exception while composing the
    /// document is caught and reported as a failed result, and so is any exception while writing
    /// the file.
    /// </summary>
    public LifeMapPdfResult Export(LifeMapPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Does nothing if the folder already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        var context = new PdfReportContext(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // The pages index years[0] and years[^1], so an empty list must be stopped here.
        if (request.Years is null || request.Years.Count == 0)
        {
            throw new ArgumentException("Years must contain at least one year.", nameof(request));
        }

        // Sorting makes years[0] and years[^1] the first and last year everywhere. For example,
        // {2030, 2026, 2028} becomes 2026, 2028, 2030. Duplicate years are kept.
        var yearList = request.Years.OrderBy(y => y).ToList();

        var yearStep = DetectUniformStep(yearList);
        // Used only for the age line in the grid header, computed as year minus birth year.
        var birthYear = request.PersonChart.Input.Year;

        // 年×テーマのスナップショットを作り、点数を計算する。
        var snapshots = engine.BuildThemeYearSnapshots(request.PersonChart, yearList);
        // The grid looks up one score for every theme and year pair, so these scores need to cover
        // every pair.
        var scores = ThemeScoreCalculator.Compute(request.PersonChart, snapshots);

        // 相性行(任意): 本命と相手のA/B両方が渡されたときだけ描く。
        IReadOnlyList<ThemeYearScore>? compatibilityRow = null;
        string? compatibilityRowLabel = null;
        // Names fall back to 本人 and 相手 when blank, and the row label shows only partner B's name.
        if (request.CompatibilityChartA is not null && request.CompatibilityChartB is not null)
        {
            var snapPartnerA = engine.BuildThemeYearSnapshots(request.CompatibilityChartA, yearList);
            var snapPartnerB = engine.BuildThemeYearSnapshots(request.CompatibilityChartB, yearList);
            var nameA = string.IsNullOrWhiteSpace(request.CompatibilityNameA) ? "本人" : request.CompatibilityNameA;
            var nameB = string.IsNullOrWhiteSpace(request.CompatibilityNameB) ? "相手" : request.CompatibilityNameB;
            compatibilityRow = ThemeScoreCalculator.ComputeCompatibilityOverlap(
                request.CompatibilityChartA, snapPartnerA, nameA,
                request.CompatibilityChartB, snapPartnerB, nameB);
            compatibilityRowLabel = $"相性（{nameB}様）";
        }

        byte[] bytes;
        try
        {
            // The whole composition sits inside the try. A table too wide to fit on one page (see
            // ShowEntire below) raises an exception, which is why the failure message points to
            // the number of years.
            bytes = Document.Create(container =>
            {
                AddCoverPage(container, context, request, yearList, birthYear, yearStep);
                AddGridPage(container, context, request, yearList, birthYear, scores, compatibilityRow, compatibilityRowLabel, yearStep);
            }).GeneratePdf();
        }
        catch (Exception ex)
        {
            // A failed result always has an empty path, zero size and zero pages, and is stamped
            // with the current time.
            return new LifeMapPdfResult(
                string.Empty, 0, 0, DateTimeOffset.Now,
                $"テーマ別ライフマップPDFの作成に失敗しました"
                + $"（対象期間が{yearList.Count}点あり、表がページに収まらない可能性があります。年数を減らして再度お試しください）。"
                + $"詳細: {ex.Message}");
        }

        // The customer name and a timestamp to the second go into the name, and the whole string
        // is passed through MakeSafeFileName.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_テーマ別ライフマップ.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            // Creates the file, or overwrites it if a file with that name already exists.
            File.WriteAllBytes(outputPath, bytes);
        }
        catch (Exception ex)
        {
            // 書き込み途中の残骸が残ると、保存先を見た使い手が壊れたPDFと思う。
            TryDeletePartialFile(outputPath);
            return new LifeMapPdfResult(
                string.Empty, 0, 0, DateTimeOffset.Now,
                $"テーマ別ライフマップPDFの保存に失敗しました。詳細: {ex.Message}");
        }

        // The page count is read back from the saved file instead of being assumed to be two.
        var pageCount = PdfPageCounter.Count(outputPath);
        var fileSize = new FileInfo(outputPath).Length;
        return new LifeMapPdfResult(
            outputPath,
            fileSize,
            pageCount,
            DateTimeOffset.Now,
            $"テーマ別ライフマップ（{yearList[0]}〜{yearList[^1]}年）を作成しました。");
    }

    /// <summary>保存に失敗したときの後始末(壊れたPDFを残さない)。</summary>
    private static void TryDeletePartialFile(string path)
    {
        // Errors are swallowed so the caller still gets the original save-failure result.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 後始末の失敗は無視する。
        }
    }

    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        LifeMapPdfRequest request,
        IReadOnlyList<int> years,
        int birthYear,
        int? yearStep)
    {
        var p = ctx.Palette;
        var suffix = HeadingSuffix(yearStep);
        // 表紙に並べる対象期間: 刻みなしは「{年数}年間」、刻みありは「{点数}点・{刻み}年刻み」。
        var periodDetail = yearStep is null
            ? $"（{years.Count}年間）"
            : $"（{years.Count}点・{yearStep}年刻み）";

        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, "テーマ別ライフマップ", $"{years[0]}〜{years[^1]}年{suffix}\u3000総合運・金運・健康体調・恋愛結婚・仕事転職・住まい移動の一覧");

                column.Item().PaddingTop(20).AlignCenter().Text(request.CustomerName + "\u3000様")
                    .FontSize(20).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);

                column.Item().PaddingTop(18).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(160);
                        columns.RelativeColumn();
                    });
                    table.AddKeyValueRow(ctx, "対象期間", $"{years[0]}〜{years[^1]}年{periodDetail}");
                    table.AddKeyValueRow(ctx, "掲載テーマ", "総合運・金運・健康体調・恋愛結婚・仕事転職・住まい移動");
                    table.AddKeyValueRow(ctx, "記号の見方", "・平常\u3000○やや強まる\u3000◎強まる\u3000△整えたい時期");
                    // The date is read from the clock separately from the timestamp in the file
                    // name.
                    table.AddKeyValueRow(ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("この一覧は、ネイタルチャートのハウスのカスプ・在室天体へ、運行の木星・土星・火星・金星がメジャーアスペクトを作っているかどうかの重なりだけから作った、年ごとの目安です。流れの目安であり、出来事を断定するものではありません。")
                    .FontSize(9.6f).LineHeight(1.65f);
            });

            page.AddFooter(ctx);
        });
    }

    private static void AddGridPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        LifeMapPdfRequest request,
        IReadOnlyList<int> years,
        int birthYear,
        IReadOnlyList<ThemeYearScore> scores,
        IReadOnlyList<ThemeYearScore>? compatibilityRow,
        string? compatibilityRowLabel,
        int? yearStep)
    {
        var p = ctx.Palette;
        var suffix = HeadingSuffix(yearStep);

        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                // The subtitle appears only when a step of two or more years was detected;
                // otherwise the heading has no subtitle.
                column.AddHeading(ctx, "テーマ×年の一覧表", suffix.Length > 0 ? $"{years[0]}〜{years[^1]}年{suffix}" : null);

                // Set inside the table callback and read after it, which works because QuestPDF
                // runs the callback while this column is being composed.
                var hasAnyAllNormalRow = false;
                // ShowEntire keeps the table on a single page, so every year column narrows as
                // years are added until the layout can no longer fit.
                column.Item().PaddingTop(8).ShowEntire().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The theme column is fixed at 76 points, and the year columns share the
                        // remaining width equally.
                        columns.ConstantColumn(76);
                        foreach (var _ in years)
                        {
                            columns.RelativeColumn();
                        }
                    });

                    table.Header(header =>
                    {
                        header.Cell().Background(p.Navy).Padding(3).Text("テーマ").FontColor(Colors.White).FontSize(7.6f).SemiBold();
                        foreach (var y in years)
                        {
                            header.Cell().Background(p.Navy).Padding(3).AlignCenter()
                                .Text($"{y}\n{y - birthYear}歳").FontColor(Colors.White).FontSize(6.6f);
                        }
                    });

                    for (var themeIndex = 0; themeIndex < ThemeScoreCalculator.AllThemes.Count; themeIndex++)
                    {
                        var theme = ThemeScoreCalculator.AllThemes[themeIndex];
                        // Shading alternates with odd-indexed rows on washi, so the first theme
                        // row is white.
                        var shade = themeIndex % 2 == 1 ? p.Washi : "#FFFFFF";
                        var themeName = ThemeScoreCalculator.DisplayName(theme);
                        // A theme whose scores are all normal across the period gets a ※ mark,
                        // which turns on the footnote below.
                        var allNormal = ThemeScoreCalculator.IsAllNormal(years
                            .Select(y => scores.First(s => s.Theme == theme && s.Year == y)).ToList());
                        if (allNormal)
                        {
                            hasAnyAllNormalRow = true;
                        }
                        table.Cell().Background(shade).BorderBottom(0.6f).BorderColor(p.Line).Padding(4)
                            .Text(allNormal ? $"{themeName}※" : themeName).SemiBold().FontSize(8).FontColor(p.Navy);
                        foreach (var y in years)
                        {
                            // First throws when a pair is missing. The exception is caught by the
                            // try in Export.
                            var score = scores.First(s => s.Theme == theme && s.Year == y);
                            table.Cell().Background(shade).BorderBottom(0.6f).BorderColor(p.Line).Padding(3).AlignCenter()
                                .Text(SymbolFor(score.Level))
                                .Bold().FontSize(10).FontColor(score.Level == ThemeScoreCalculator.LevelAdjust ? p.Enji : p.Navy);
                        }
                    }

                    if (compatibilityRow is { Count: > 0 } compatRow && compatibilityRowLabel is not null)
                    {
                        // ToDictionary throws if the row holds the same year twice.
                        var byYear = compatRow.ToDictionary(s => s.Year);
                        // Continues the alternation as the row after the last theme, so with six
                        // themes the index is 6 and the row is white.
                        var compatShade = ThemeScoreCalculator.AllThemes.Count % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(compatShade).BorderTop(1.2f).BorderBottom(0.6f).BorderColor(p.Line).Padding(4)
                            .Text(compatibilityRowLabel).SemiBold().FontSize(7.6f).FontColor(p.Navy);
                        foreach (var y in years)
                        {
                            // A year with no compatibility score leaves its cell blank.
                            byYear.TryGetValue(y, out var s);
                            table.Cell().Background(compatShade).BorderTop(1.2f).BorderBottom(0.6f).BorderColor(p.Line).Padding(3).AlignCenter()
                                .Text(s is null ? "" : SymbolFor(s.Level))
                                .Bold().FontSize(10).FontColor(s is { Level: ThemeScoreCalculator.LevelAdjust } ? p.Enji : p.Navy);
                        }
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("各セルの詳しい根拠は、本アプリの「テーマ別ライフマップ」画面でセルを選ぶとご覧いただけます。")
                    .FontSize(8.4f).FontColor(p.SubInk);
                if (hasAnyAllNormalRow)
                {
                    column.Item().PaddingTop(4)
                        .Text("※ 印のテーマは、この期間に大きな動きが見られません。")
                        .FontSize(8.4f).FontColor(p.SubInk);
                }
                column.Item().PaddingTop(6).Text("流れの目安であり、出来事を断定するものではありません。")
                    .FontSize(8.4f).Italic().FontColor(p.SubInk);
            });
            page.AddFooter(ctx);
        });
    }

    /// <summary>
    /// Matches the legend on the cover page. Level 0 and any other unknown value show the normal
    /// dot.
    /// </summary>
    private static string SymbolFor(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "○",
        ThemeScoreCalculator.LevelStrong => "◎",
        ThemeScoreCalculator.LevelAdjust => "△",
        _ => "・",
    };

    /// <summary>
    /// For example, 2026, 2029, 2032 gives 3. Consecutive years give a step of 1, which returns
    /// null. Uneven spacing such as 2026, 2028, 2031, or a single year, also returns null.
    /// </summary>
    private static int? DetectUniformStep(IReadOnlyList<int> years)
    {
        if (years.Count < 2)
        {
            return null;
        }

        var step = years[1] - years[0];
        for (var i = 2; i < years.Count; i++)
        {
            if (years[i] - years[i - 1] != step)
            {
                return null;
            }
        }

        return step > 1 ? step : null;
    }

    /// <summary>
    /// For example, a step of 3 gives （3年刻み）, and no step gives an empty string, which AddGridPage
    /// tests by length.
    /// </summary>
    private static string HeadingSuffix(int? yearStep) =>
        yearStep is null ? string.Empty : $"（{yearStep}年刻み）";
}
