/*
 * Writes a yearly almanac PDF into a given directory and returns its path, byte size, page count,
 * time and a message. Export checks the directory, registers the bundled font, and builds one
 * PdfReportContext from the profile, trial flag, font and resolved theme. The page helpers share
 * only that context, reading its palette. Pages are composed in a fixed order: cover, one page per
 * month row from AstroCalendarBuilder, then closing notes. The file is written first, and its page
 * count is then read back from disk.
 */
using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using FortuneKit.Pdf;

namespace WesternAstroPro.Pdf;

/// <summary>
/// プレミアムPDF本文。WesternAstroPro<b>専用</b>（無料版・買い切り版には入れない）。
/// 世の中全体の月次天文暦（10天体の在泊サインと度数、逆行の有無）を月ごとに表にまとめ、
/// 通知やメールには無い<b>「年間を通して読むPDF・印刷できる形」</b>の価値を提供します。
/// 体験版では体験版表示を付けて出力します。
/// </summary>
public sealed class AstroCalendarPdfExporter : IAstroCalendarPdfExporter
{
    /// <summary>このソリューションは常にプレミアム版（無料版・買い切り版は別ソリューション）。</summary>
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// This family name is both the name the font files are registered under and the one the
    /// context hands to the pages, so both uses must stay identical.
    /// </summary>
    private const string FontName = "WesternAstroMincho";

    /// <summary>
    /// Looked up in resources/fonts under the application's base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    public AstroCalendarPdfResult Export(AstroCalendarPdfRequest request)
    {
        // Blank or whitespace-only paths are rejected before any folder or font work happens.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        // CreateDirectory also builds missing parent folders and does nothing when the folder
        // already exists.
        Directory.CreateDirectory(request.OutputDirectory);

        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // A null Profile falls back to the default branding profile. Going through the premium
        // resolver is what lets the two premium theme ids work here. The trial labels are passed
        // on for marking trial copies.
        var context = new PdfReportContext(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            trialWatermark: "体験版　SAMPLE",
            trialFooter: "【体験版・SAMPLE】 ");

        // Page order follows the order of the rows BuildYear returns.
        var months = AstroCalendarBuilder.BuildYear(new AstronomyEngineEphemeris(), request.Year);

        var doc = Document.Create(container =>
        {
            AddCoverPage(container, context, request.Year);
            foreach (var month in months) AddMonthPage(container, context, request.Year, month);
            AddClosingPage(container, context);
        });

        // The name combines the requested year with the local time to the second, for example
        // 天文暦_2025年_ followed by yyyyMMdd_HHmmss. The whole name, extension included, is run
        // through MakeSafeFileName.
        var fileName = PdfReportComponents.MakeSafeFileName($"天文暦_{request.Year}年_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var fullPath = Path.Combine(request.OutputDirectory, fileName);
        doc.GeneratePdf(fullPath);

        // The count comes from the finished file, so it includes every page the layout actually
        // produced.
        var pages = PdfPageCounter.Count(fullPath);
        var fileInfo = new FileInfo(fullPath);
        // The result time is a fresh read of the clock, separate from the one used in the file
        // name.
        return new AstroCalendarPdfResult(fullPath, fileInfo.Length, pages, DateTimeOffset.Now,
            $"天文暦（{request.Year}年）を作成しました。");
    }

    // ------------------------------------------------------------ 表紙
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, int year)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle states that positions use the tropical zodiac.
                PdfReportComponents.AddHeading(column, ctx, "天文暦", $"{year}年　月次10天体位置一覧（トロピカル黄道）");

                column.Item().PaddingTop(24).AlignCenter().Text($"{year}").FontColor(p.Navy).FontSize(56).Bold();
                column.Item().PaddingTop(4).AlignCenter().Text("年").FontColor(p.SubInk).FontSize(14);

                column.Item().PaddingTop(26).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(14)
                    .Text("この暦は、ご本人の出生図によらない「世の中全体の天体の動き」の目安です。太陽〜冥王星の10天体について、各月の中日（15日前後）を代表日として、在泊サイン・度数・逆行の有無をまとめています。個人の出生図に基づくトランジット（運勢サイクル画面）とは別の資料のため、吉凶マークは付けていません。")
                    .FontSize(10).LineHeight(1.65f);

                // The creation date is read from the local clock while the cover is composed.
                column.Item().PaddingTop(16).AlignCenter().Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ------------------------------------------------------------ 月ページ
    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, int year, AstroCalendarMonthRow month)
    {
        var p = ctx.Palette;
        // The count is taken once, before the page is built, and is used only for the heading
        // text.
        int retrogradeCount = month.Planets.Count(x => x.Retrograde);

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{year}年{month.Month}月",
                    retrogradeCount == 0 ? "逆行中の天体はありません" : $"逆行中の天体　{retrogradeCount}天体");

                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // Planet, degree and R columns have fixed widths in points, and the sign
                        // column takes whatever width is left.
                        cols.ConstantColumn(80);
                        cols.RelativeColumn();
                        cols.ConstantColumn(64);
                        cols.ConstantColumn(56);
                    });

                    table.Header(header =>
                    {
                        foreach (var label in new[] { "天体", "サイン", "度数", "逆行" })
                        {
                            header.Cell().Background(p.Navy).Padding(4)
                                .Text(label).FontColor(Colors.White).SemiBold().FontSize(9.2f);
                        }
                    });

                    // Each planet adds exactly four cells, which fill one row in column order. A
                    // new column needs both a definition above and a cell here, or every later
                    // cell shifts.
                    for (int i = 0; i < month.Planets.Count; i++)
                    {
                        var row = month.Planets[i];
                        // Rows at odd indexes (the second, fourth, and so on) get the Washi tint,
                        // and the rest stay white.
                        string bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(WesternAstroGlossary.PointJa(row.Planet.ToString())).FontSize(9.6f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(WesternAstroGlossary.SignJa(row.Sign)).FontSize(9.6f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(DegreeText(row.DegreeInSign)).FontSize(9.4f).FontColor(p.SubInk);
                        // Non-retrograde planets still get an empty cell so that the row keeps its
                        // four cells.
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(row.Retrograde ? "R" : "").FontSize(9.6f).Bold().FontColor(p.Enji);
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("表の値は、その月15日（月末が短い月は末日）を代表日とした瞬間の位置です。逆行「R」は、この代表日の時点でその天体が逆行していたことを示します（逆行の開始・終了の正確な日付は本表の対象外です）。")
                    .FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>度の端数から「度°分′」表記。60分に繰り上がる場合は度を+1、分を0にします。</summary>
    private static string DegreeText(double degreeInSign)
    {
        // Floor keeps whole degrees. For 12.5 this gives 12°30′.
        int deg = (int)Math.Floor(degreeInSign);
        int min = (int)Math.Round((degreeInSign - deg) * 60);
        // Rounding can reach 60: 12.9999 gives (0.9999×60)=59.994, which rounds to 60, so the
        // value becomes 13°00′ rather than 12°60′.
        if (min == 60) { deg++; min = 0; }
        return $"{deg}°{min:00}′";
    }

    // ------------------------------------------------------------ 末尾ページ
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12)
                    .Text("本暦は、西洋占星術の枠内で天体の動きを月次で整理した参考資料です。将来の結果や出来事を予言・保証するものではありません。個人の出生図と重ねてご覧いただく際は、運勢サイクル画面のトランジット・カレンダーをあわせてご確認ください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").SemiBold().FontSize(11).FontColor(p.Enji);
                // The profile's disclaimer comes first, then a fixed line on reproduction after a
                // newline. A null Disclaimer concatenates as empty, leaving only the fixed line.
                column.Item().PaddingTop(4)
                    .Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            // Every page, cover and month pages included, gets the same footer from the shared
            // context.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
