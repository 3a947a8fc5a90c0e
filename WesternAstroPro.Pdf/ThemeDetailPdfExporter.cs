/*
 * Builds a two-page PDF for one theme of a person's chart over the requested years, saves it in
 * the output directory, and returns its path, size and page count or a failure message. Export
 * checks the request, sorts the years, gets yearly snapshots from the engine and turns them into
 * per-year scores and a theme profile through ThemeScoreCalculator. It also scores the current
 * calendar year on its own for the cover. The cover and the detail page read one score dictionary
 * keyed by year. Rendering and write failures come back as a result with an empty path instead of
 * an exception.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FortuneKit.Pdf;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Pdf;

/// <summary>テーマ別ライフマップの明細PDFを生成します。</summary>
public sealed class ThemeDetailPdfExporter : IThemeDetailPdfExporter
{
    /// <summary>
    /// Set once in the constructor; it supplies the per-year snapshots that all scoring here starts
    /// from.
    /// </summary>
    private readonly IWesternAstroCalculationEngine _engine;
    private const string FontName = "WesternAstroMincho";
    private const bool IsPremiumBuild = true;

    public ThemeDetailPdfExporter(IWesternAstroCalculationEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// Validation errors throw ArgumentException. Failures while rendering or writing are caught
    /// and returned as a result with an empty path, zero size and zero pages.
    /// </summary>
    public ThemeDetailPdfResult Export(ThemeDetailPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Creating the directory first lets the later write succeed when the folder does not exist
        // yet; an existing folder is left as it is.
        Directory.CreateDirectory(request.OutputDirectory);
        // Fonts must be registered before Document.Create, because every text style in the pages
        // uses FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A null Profile falls back to the default branding profile. The two trailing strings are
        // the trial labels that the context applies when IsTrial is set.
        var ctx = new PdfReportContext(request.Profile ?? WesternAstroBranding.DefaultProfile, request.IsTrial, FontName, WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId), "体験版　SAMPLE", "【体験版・SAMPLE】 ");
        var chart = request.PersonChart;
        var theme = request.Theme;

        // Both pages index years[0] and years[^1], so an empty list has to be rejected before any
        // rendering.
        if (request.Years is null || request.Years.Count <= 0)
        {
            throw new ArgumentException("Years must contain at least one year.", nameof(request));
        }

        // 年は必ず昇順で扱う（明細・表のページ帰属と、ヘッダーの刻み表示の両方の前提になるため）。
        var yearList = request.Years.OrderBy(y => y).ToList();
        // For example, requested years 2030, 2026 and 2028 sort to 2026, 2028, 2030, which gives a
        // step of 2 and the heading note "（2年刻み）".
        int? yearStep = DetectUniformStep(yearList);
        // Ages are shown as year minus birth year, so 2030 with a 1990 birth appears as 40歳.
        int birthYear = chart.Input.Year;

        // The dictionary built below throws if two scores share a year, and both page builders
        // index it by every requested year.
        var yearInfos = _engine.BuildThemeYearSnapshots(chart, yearList);
        // 表示対象の年のスコアを計算します。
        var scores = ThemeScoreCalculator.Compute(chart, yearInfos, new[] { theme })
            .ToDictionary(s => s.Year, s => s);
        // The profile depends only on the chart and the theme, not on the years, so it is built
        // once for the detail page.
        var profile = ThemeScoreCalculator.BuildProfile(chart, theme);
        int thisYear = DateTime.Now.Year;
        // 表紙向けの現在年スコア（表はユーザーが指定した年だけを扱います）。
        var currentInfos = _engine.BuildThemeYearSnapshots(chart, new[] { thisYear });
        // One year and one theme are passed, so First() takes the current-year score. It is
        // computed even when the current year is outside the requested range, because the cover
        // always shows it.
        var currentScore = ThemeScoreCalculator.Compute(chart, currentInfos, new[] { theme }).First();

        byte[] bytes;
        try
        {
            // Pages come out in call order, cover first. The PDF is rendered fully into memory, so
            // no file is written when layout fails.
            bytes = Document.Create(container =>
            {
                AddCoverPage(container, ctx, request, yearList, birthYear, scores, thisYear, currentScore, yearStep);
                AddDetailPage(container, ctx, request, yearList, birthYear, scores, profile, yearStep);
            }).GeneratePdf();
        }
        catch (Exception ex)
        {
            // The message points to the year count because the detail table uses ShowEntire, and
            // too many rows make that table unable to fit on one page.
            return new ThemeDetailPdfResult("", 0, 0, DateTimeOffset.Now, $"{ThemeScoreCalculator.DisplayName(theme)}PDFの作成に失敗しました（対象期間が{yearList.Count}点あり、表がページに収まらない可能性があります。年数を減らして再度お試しください）。詳細: {ex.Message}");
        }

        // The timestamp has one-second resolution. The same customer and theme exported twice in
        // one second share a path, and WriteAllBytes replaces the existing file.
        string path = Path.Combine(request.OutputDirectory, PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_{ThemeScoreCalculator.DisplayName(theme)}.pdf"));
        try
        {
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception ex)
        {
            // 書き込み途中で失敗したときに途中結果のファイルが残らないよう、後始末をします。
            TryDeletePartialFile(path);
            return new ThemeDetailPdfResult("", 0, 0, DateTimeOffset.Now, $"{ThemeScoreCalculator.DisplayName(theme)}PDFの保存に失敗しました。詳細: {ex.Message}");
        }

        // The page count is read back from the saved file rather than taken from the renderer.
        int pageCount = PdfPageCounter.Count(path);
        long size = new FileInfo(path).Length;
        // yearList is sorted, so the first and last entries give the earliest and latest requested
        // years.
        return new ThemeDetailPdfResult(path, size, pageCount, DateTimeOffset.Now, $"{ThemeScoreCalculator.DisplayName(theme)}（{yearList[0]}〜{yearList[^1]}年）を作成しました。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, ThemeDetailPdfRequest request, IReadOnlyList<int> years, int birthYear, IReadOnlyDictionary<int, ThemeYearScore> scores, int thisYear, ThemeYearScore currentScore, int? yearStep)
    {
        var p = ctx.Palette;
        string themeLabel = ThemeScoreCalculator.DisplayName(request.Theme);

        // 要点①「今年」②「次に強まる年」③「整えたい年」を求めます。
        int? nextRising = years.Where(y => y >= thisYear && scores[y].Level is ThemeScoreCalculator.LevelRising or ThemeScoreCalculator.LevelStrong).OrderBy(y => y).Select(y => (int?)y).FirstOrDefault();
        // Only years from the current year onward count. With the current year 2025, levels 2 in
        // 2024, 3 in 2026 and 1 in 2027 give 2027 as the next rising year and 2026 as the year to
        // adjust. Both stay null when no year matches.
        int? nextAdjust = years.Where(y => y >= thisYear && scores[y].Level == ThemeScoreCalculator.LevelAdjust).OrderBy(y => y).Select(y => (int?)y).FirstOrDefault();

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, themeLabel, $"{years[0]}〜{years[^1]}年{HeadingSuffix(yearStep)}　テーマ別ライフマップ（個別）");
                column.Item().PaddingTop(16).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(16).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                column.Item().PaddingTop(16).Text("要点").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(6).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    // This row uses currentScore, not the table scores, so it is filled even when
                    // the current year was not requested.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今年の位置", $"{thisYear}年（{thisYear - birthYear}歳）　{LabelFor(currentScore.Level)}");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "次に強まる年", nextRising is { } r ? $"{r}年（{r - birthYear}歳）　{LabelFor(scores[r].Level)}" : "この期間にはありません");
                    // No level label is added here, because a year to adjust is always level 3.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "整えたい年", nextAdjust is { } a ? $"{a}年（{a - birthYear}歳）" : "この期間にはありません");
                });

                // The all-normal check covers only the requested years; the separately scored
                // current year is not included.
                if (ThemeScoreCalculator.IsAllNormal(scores.Values.ToList()))
                {
                    // 期間内に1つも動きがない場合の但し書き。空のままだと「抜けたレイアウト」に見えるため短く理由を返します。
                    column.Item().PaddingTop(10).Text(ThemeScoreCalculator.NoMovementNoticeText(themeLabel)).FontSize(9.6f).FontColor(p.SubInk);
                }

                column.Item().PaddingTop(14).Text("今年の根拠").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Text(currentScore.ReasonText).FontSize(9.6f).LineHeight(1.6f);

                // テーマごとの断定しない注記を添えます。
                string extra = ExtraDisclaimerFor(request.Theme);
                // A theme note, when present, goes above the general disclaimer, separated by a
                // line break.
                string disclaimer = string.IsNullOrEmpty(extra) ? "流れの目安であり、出来事を断定するものではありません。" : extra + "\n流れの目安であり、出来事を断定するものではありません。";
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text(disclaimer).FontSize(9.4f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDetailPage(IDocumentContainer container, PdfReportContext ctx, ThemeDetailPdfRequest request, IReadOnlyList<int> years, int birthYear, IReadOnlyDictionary<int, ThemeYearScore> scores, ThemeScoreCalculator.ThemeProfile profile, int? yearStep)
    {
        var p = ctx.Palette;
        // The clock is read again here and is used only to highlight the current year's row.
        int thisYear = DateTime.Now.Year;
        // Unlike the cover, these lists include past requested years as well.
        var rising = years.Where(y => scores[y].Level is ThemeScoreCalculator.LevelRising or ThemeScoreCalculator.LevelStrong).ToList();
        var adjust = years.Where(y => scores[y].Level == ThemeScoreCalculator.LevelAdjust).ToList();
        string suffix = HeadingSuffix(yearStep);

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // Without a uniform step the subtitle is null, so the heading has no year range.
                PdfReportComponents.AddHeading(column, ctx, "年別の一覧と、この方の型", yearStep is null ? null : $"{years[0]}〜{years[^1]}年{suffix}");
                // ShowEntire keeps the whole table on one page. If it cannot fit, GeneratePdf
                // throws, and Export turns that into a failure result.
                column.Item().PaddingTop(6).ShowEntire().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(56);
                        columns.ConstantColumn(56);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "年", "位置", "根拠" })
                        {
                            header.Cell().Background(p.Navy).PaddingVertical(1.2f).PaddingHorizontal(2.4f).Text(h).FontColor(Colors.White).FontSize(8).SemiBold();
                        }
                    });
                    for (int i = 0; i < years.Count; i++)
                    {
                        int y = years[i];
                        var info = scores[y];
                        // Odd-numbered rows get the Washi tint and even ones white. The current
                        // year's highlight overrides both.
                        string zebra = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        bool isThisYear = y == thisYear;

                        table.Cell().Background(isThisYear ? "#F2EEDE" : zebra).BorderBottom(0.6f).BorderColor(p.Line).PaddingVertical(0.6f).PaddingHorizontal(2)
                            .Text($"{y}年（{y - birthYear}歳）").FontSize(7.6f);
                        table.Cell().Background(isThisYear ? "#F2EEDE" : zebra).BorderBottom(0.6f).BorderColor(p.Line).PaddingVertical(0.6f).PaddingHorizontal(2)
                            .Text(LabelFor(info.Level)).FontSize(7.6f).SemiBold().FontColor(info.Level == ThemeScoreCalculator.LevelAdjust ? p.Enji : p.Navy);
                        table.Cell().Background(isThisYear ? "#F2EEDE" : zebra).BorderBottom(0.6f).BorderColor(p.Line).PaddingVertical(0.6f).PaddingHorizontal(2)
                            .Text(info.ReasonText).FontSize(7f).LineHeight(1.0f);
                    }
                });

                column.Item().PaddingTop(4).Text($"強まる年：{(rising.Count == 0 ? "この期間にはありません" : string.Join("・", rising.Select(y => $"{y}年")))}　／　整えたい年：{(adjust.Count == 0 ? "この期間にはありません" : string.Join("・", adjust.Select(y => $"{y}年")))}").FontSize(8.2f).FontColor(p.SubInk);

                column.Item().PaddingTop(16).Text("この方の型").FontSize(11).SemiBold().FontColor(p.Navy);
                // ShowEntire moves the profile block to the next page as a unit instead of
                // splitting it.
                column.Item().PaddingTop(6).ShowEntire().Column(box =>
                {
                    box.Item().Text($"関わるハウス：{profile.HouseLabel}（{profile.SignText}）").FontSize(9.6f);
                    box.Item().PaddingTop(3).Text("在室する天体・感受点：" + profile.PlacementsText).FontSize(9.6f);
                    box.Item().PaddingTop(8).Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(10)
                        .Text(profile.SummaryText).FontSize(9.6f).LineHeight(1.6f);
                });

                string extra = ExtraDisclaimerFor(request.Theme);
                if (!string.IsNullOrEmpty(extra))
                {
                    column.Item().PaddingTop(14).Text(extra).FontSize(8.6f).FontColor(p.SubInk).LineHeight(1.5f);
                }
                // The general disclaimer is always printed after any theme-specific note.
                column.Item().PaddingTop(4).Text("流れの目安であり、出来事を断定するものではありません。").FontSize(8.6f).Italic().FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>テーマごとの断定しない注記。追加の注記がないテーマは空文字を返します。</summary>
    private static string ExtraDisclaimerFor(ThemeKind theme) => theme switch
    {
        ThemeKind.Health => "体調を整えたい年・生活で気をつけたい傾向の目安です。病名・体の部位・発症時期を示すものではありません。",
        ThemeKind.Relationship => "関係が動きやすい年の目安です。婚期・出産の時期を断定するものではありません。",
        ThemeKind.Moving => "住まい・移動の動きが出やすい時期の目安です。西洋占星術では方位までは判定しません（方位が出せるのは九星気学です）。",
        _ => ""
    };

    /// <summary>
    /// Any level other than 1 to 3, including 0 or a negative value, falls through to the normal
    /// label.
    /// </summary>
    private static string LabelFor(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "やや強まる",
        ThemeScoreCalculator.LevelStrong => "強まる",
        ThemeScoreCalculator.LevelAdjust => "整えたい時期",
        _ => "平常"
    };

    /// <summary>書き込みに失敗したPDFファイルを残さないようにします。</summary>
    private static void TryDeletePartialFile(string path)
    {
        // Only called after a failed write, so removing the file keeps a truncated PDF from
        // staying in the output folder.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 後始末の失敗は、元のエラーを隠さないよう無視します。
        }
    }

    /// <summary>連続する年が同じ刻みかを判定し、刻みを返します。同じ刻みでない場合はnull。</summary>
    private static int? DetectUniformStep(IReadOnlyList<int> years)
    {
        // A single year has no step.
        if (years.Count < 2) return null;
        int step = years[1] - years[0];
        for (int i = 2; i < years.Count; i++)
        {
            if (years[i] - years[i - 1] != step) return null;
        }
        // For example, 2025, 2027, 2029 give 2, while 2025, 2026, 2028 give null because the gaps
        // differ.
        return step;
    }

    /// <summary>ヘッダーに出す「（N年刻み）」の補記。刻みがないときは空文字を返します。</summary>
    private static string HeadingSuffix(int? yearStep)
        => yearStep is > 1 ? $"（{yearStep}年刻み）" : "";

    /// <summary>
    /// These file names are looked up under resources/fonts in the application base directory when
    /// the font family is registered.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];
}
