/*
 * Checks a request for three to six members, computes a synastry reading for every unordered pair
 * of members, and renders a four-section QuestPDF document into the output directory under a
 * timestamped file name. Export drives the whole flow: it registers the bundled fonts, builds one
 * shared PdfReportContext, calls BuildPairs once, and passes the same pair list to the matrix and
 * detail sections so their grades agree. Each section method adds one page definition, which
 * QuestPDF may flow onto several physical pages. After writing, the file is read back to get its
 * page count and size.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Pdf;

/// <summary>
/// 家族メンバー間の相性（synastry）をマトリクスで PDF 化する Exporter。
/// メンバー3〜6名のペアごとに既存 ExecuteReadingUseCase.ComputeFullChart(...).Synastry を呼び、
/// 共通の PdfReportComponents で（表紙→総括＋マトリクス→ペア別→結び）を作る。
/// </summary>
public sealed class FamilyMatrixPdfExporter : IFamilyMatrixPdfExporter
{
    /// <summary>
    /// Set by the constructor; BuildPairs calls it once per pair.
    /// </summary>
    private readonly ExecuteReadingUseCase _executeReading;

    /// <summary>埋め込む日本語フォントのファミリ名。</summary>
    private const string FontName = "WesternAstroMincho";

    private const bool IsPremiumBuild = true;

    /// <summary>ペア詳細は最大この組数まで掲載する。</summary>
    private const int MaxPairDetails = 15;

    /// <summary>
    /// Looked up under resources/fonts beside the application and registered together under
    /// FontName, so every text style resolves to this one family.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    };

    public FamilyMatrixPdfExporter(ExecuteReadingUseCase executeReading)
    {
        _executeReading = executeReading;
    }

    /// <summary>
    /// Runs in a fixed order: validate, prepare the directory and fonts, compute pairs, lay out the
    /// pages, write the file, then measure it. An invalid request throws before anything is
    /// written.
    /// </summary>
    public FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.FamilyName))
            throw new ArgumentException("Family name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        // The range is inclusive. Three members give 3 pairs and six give 15; any other count
        // throws.
        int memberCount = request.Members.Count;
        if (memberCount < FamilyMatrixLimits.MinMembers || memberCount > FamilyMatrixLimits.MaxMembers)
            throw new ArgumentOutOfRangeException(nameof(request), $"家族相性マトリクスは{FamilyMatrixLimits.MinMembers}〜{FamilyMatrixLimits.MaxMembers}名に対応しています（{request.Members.Count}名が指定されました）。");

        // Does nothing if the directory already exists, so repeated exports into one folder are
        // fine.
        Directory.CreateDirectory(request.OutputDirectory);
        // Must run before GeneratePdf, because every page takes FontName from ctx.
        PdfFonts.EnsureRegistered(FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // A null profile falls back to the default branding. The profile's Disclaimer is printed
        // on the closing page.
        var profile = request.Profile ?? WesternAstroBranding.DefaultProfile;
        var ctx = new PdfReportContext(
            profile,
            isTrial: request.IsTrial,
            fontFamilyName: FontName,
            designTheme: WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            trialWatermark: "体験版　SAMPLE",
            trialFooter: "【体験版・SAMPLE】 ");

        var members = request.Members;
        var pairs = BuildPairs(members);
        var scores = pairs.Select(pr => pr.Score).ToList();
        // Math.Round uses banker's rounding by default, so the pair scores 70 and 75 average 72.5,
        // which becomes 72. The zero guard only matters if there are no pairs, which the member
        // check above rules out.
        int avgScore = scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
        string groupSummary = $"{members.Count}名・{pairs.Count}組の相性の平均スコアは{avgScore}点です。相性は優劣ではなく、お互いの持ち味の重なり方の目安としてご覧ください。";

        // Pages are added in call order: cover, matrix, pair details, closing.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request.FamilyName, members, groupSummary);
            AddMatrixPage(container, ctx, members, pairs);
            AddPairDetailPages(container, ctx, pairs);
            AddClosingPage(container, ctx, request.FamilyName);
        });

        // The family name is user input, so the whole name goes through MakeSafeFileName. The
        // timestamp has one-second resolution.
        string fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.FamilyName}_{DateTime.Now:yyyyMMdd_HHmmss}_家族相性マトリクス.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(outputPath);

        // Counted from the finished file, because the detail section can spill onto any number of
        // pages.
        int pageCount = PdfPageCounter.Count(outputPath);
        long fileSize = new FileInfo(outputPath).Length;
        // The completion time is taken after writing, not at the start of the export.
        return new FamilyMatrixPdfResult(
            outputPath,
            fileSize,
            pageCount,
            pairs.Count,
            DateTimeOffset.Now,
            $"家族相性マトリクスPDF（{members.Count}名・{pairs.Count}組）を作成しました。");
    }

    /// <summary>組み合わせを全列挙し、1対1シナストリーを計算する（3名なら3組・6名なら15組）。</summary>
    private List<MemberPair> BuildPairs(IReadOnlyList<FamilyMatrixMember> members)
    {
        // Holds the pairs in loop order. The matrix and detail pages both rely on this list.
        var pairs = new List<MemberPair>();
        for (int i = 0; i < members.Count; i++)
        {
            // Starting j at i + 1 yields each unordered pair once with IndexA < IndexB. With 4
            // members the pairs are (0,1), (0,2), (0,3), (1,2), (1,3) and (2,3), six in all.
            for (int j = i + 1; j < members.Count; j++)
            {
                var a = members[i];
                var b = members[j];
                // Member a's full request is the primary chart, and b supplies only birth data as
                // the partner. Synastry may come back null.
                var chart = _executeReading.ComputeFullChart(a.Request, b.Request.ToBirthData());
                var syn = chart.Synastry;
                // A missing synastry scores 50, which GradeSymbol turns into △, so the matrix
                // never has a blank cell.
                int score = syn?.Summary.OverallScore ?? 50;
                // Without a synastry, the summary names both members and says the aspects could
                // not be computed. Otherwise it carries the Caution text, or an empty string,
                // which the detail page replaces with a default note.
                string summary = syn is null
                    ? a.DisplayName + " × " + b.DisplayName + "：相性アスペクトを計算できませんでした。"
                    : (string.IsNullOrWhiteSpace(syn.Summary.Caution) ? "" : syn.Summary.Caution);
                // An empty list makes the detail page skip its theme table.
                var themes = syn is null
                    ? new List<(string Title, int Score, string Sub)>()
                    : new List<(string Title, int Score, string Sub)>
                    {
                        ("会話・知性", syn.Summary.Communication, "意思疎通・考え方の通じやすさ"),
                        ("感情・愛情", syn.Summary.Emotional, "気持ちの共鳴・安心感"),
                        ("行動・推進", syn.Summary.Action, "物事を一緒に進める力"),
                    };
                pairs.Add(new MemberPair(i, j, a, b, score, summary, themes));
            }
        }
        return pairs;
    }

    /// <summary>
    /// The arms are tested top-down, so each threshold is a lower bound: 85 gives ◎, 72 gives ○,
    /// exactly 50 gives △ and 49 gives ▲.
    /// </summary>
    private static string GradeSymbol(int totalScore) => totalScore switch
    {
        >= 80 => "◎",
        >= 65 => "○",
        >= 50 => "△",
        _ => "▲",
    };

    /// <summary>
    /// The cover lists members by their 1-based position, with the shared group summary and a
    /// creation date.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, string familyName, IReadOnlyList<FamilyMatrixMember> members, string groupSummary)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族相性マトリクス鑑定書", $"{familyName} 様\u3000ご家族・親しいご関係にある{members.Count}名の相性を一覧できる鑑定書");
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Three columns: a fixed number column, a flexible name column and a fixed
                        // birth-date column. Each row must add exactly three cells, or the later
                        // cells shift columns.
                        columns.ConstantColumn(30);
                        columns.RelativeColumn();
                        columns.ConstantColumn(120);
                    });
                    table.Header(header =>
                    {
                        foreach (var heading in new[] { "No", "お名前", "生年月日" })
                            header.Cell().Background(p.Navy).Padding(6).Text(heading).FontSize(9.5f).FontColor(Colors.White).SemiBold();
                    });
                    for (int i = 0; i < members.Count; i++)
                    {
                        var m = members[i];
                        // Rows with odd indices, the second and fourth, get the washi tint, giving
                        // alternating stripes.
                        var background = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text((i + 1).ToString()).FontSize(10);
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text(m.DisplayName).FontSize(11).SemiBold().FontColor(p.Navy);
                        // The birth date comes from the member's own Chart input, not from the
                        // Request that BuildPairs uses.
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text($"{m.Chart.Input.Year}年{m.Chart.Input.Month}月{m.Chart.Input.Day}日").FontSize(10);
                    }
                });
                column.Item().PaddingTop(16).Text("総括").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(groupSummary).FontSize(10.0f).LineHeight(1.6f);
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本書は、ご家族や親しいご関係にある皆さまの間柄を、西洋占星術のシナストリー（相性アスペクト）鑑定でまとめてご覧いただくための資料です。どなたかを評価したり比較したりするものではなく、お互いの持ち味を知り、日々の関わり方を見つめ直すヒントとしてご活用ください。")
                    .FontSize(9.8f).LineHeight(1.6f);
                // Uses the local clock at render time, which can differ by a moment from the
                // timestamp in the file name.
                column.Item().PaddingTop(12).Text($"作成日\u3000{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Draws an n×n grid of grade symbols with member names on both axes.
    /// </summary>
    private static void AddMatrixPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<FamilyMatrixMember> members, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "相性マトリクス", "総合評価\u3000◎自然に寄り添える好相性・○工夫次第で安定する相性・△様子を見ながら関わりたい相性・▲違いを尊重する努力が要る相性（対角線は該当なしの―）");
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // One fixed column for row labels plus one flexible column per member, so
                        // each row needs 1 + members.Count cells.
                        columns.ConstantColumn(78);
                        foreach (var _ in members)
                            columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        // An empty corner cell keeps the header cell count equal to the column
                        // count.
                        header.Cell().Background(p.Navy).Padding(5).Text("").FontSize(8.6f).FontColor(Colors.White);
                        foreach (var m in members)
                            header.Cell().Background(p.Navy).Padding(4).AlignCenter().Text(m.DisplayName).FontSize(8).FontColor(Colors.White).SemiBold();
                    });
                    for (int i = 0; i < members.Count; i++)
                    {
                        var background = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line)
                            .Padding(5).Text(members[i].DisplayName).FontSize(9).SemiBold().FontColor(p.Navy);
                        for (int j = 0; j < members.Count; j++)
                        {
                            // The diagonal is a member with themselves, which has no pair, so it
                            // shows a dash.
                            if (i == j)
                            {
                                table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line)
                                    .Padding(5).AlignCenter().Text("―").FontSize(11).FontColor(p.SubInk);
                            }
                            else
                            {
                                // The pair is stored only as IndexA < IndexB, so the lookup
                                // accepts either order. Cells (i,j) and (j,i) therefore show the
                                // same grade.
                                var pair = pairs.First(pr => (pr.IndexA == i && pr.IndexB == j) || (pr.IndexA == j && pr.IndexB == i));
                                table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line)
                                    .Padding(5).AlignCenter().Text(GradeSymbol(pair.Score)).FontSize(13).Bold().FontColor(p.Navy);
                            }
                        }
                    }
                });
                column.Item().PaddingTop(10).Text("※ 評価記号は既存のシナストリー（1対1・グループ相性の総合スコア）の区分をそのまま用いています。優劣ではなく、関わり方の目安としてご覧ください。").FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// All shown pairs flow through one page definition. QuestPDF breaks it onto further pages as
    /// the content grows, and each page gets the footer.
    /// </summary>
    private static void AddPairDetailPages(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        // Keeps the first MaxPairDetails pairs in BuildPairs order.
        var shown = pairs.Take(MaxPairDetails).ToList();
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ペア別\u3000相性の詳しい所見", $"{shown.Count}組・テーマ別評価／留意点");
                foreach (var pair in shown)
                {
                    // ShowEntire keeps each pair's block together instead of splitting it across a
                    // page break.
                    column.Item().PaddingTop(14).ShowEntire().Column(block =>
                    {
                        block.Item().Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(8).Row(row =>
                        {
                            row.RelativeItem().Text(pair.A.DisplayName + "\u3000×\u3000" + pair.B.DisplayName).FontSize(12).Bold().FontColor(p.Navy);
                            row.AutoItem().Text($"{GradeSymbol(pair.Score)}\u3000{pair.Score}点").FontSize(12).Bold().FontColor(p.Enji);
                        });
                        // Skipped when the synastry was missing, because BuildPairs leaves Themes
                        // empty then.
                        if (pair.Themes.Count > 0)
                        {
                            block.Item().PaddingTop(6).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(64);
                                    columns.ConstantColumn(40);
                                    columns.RelativeColumn();
                                });
                                foreach (var t in pair.Themes)
                                {
                                    table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(p.Line).Padding(3).Text(t.Title).FontSize(8.6f).SemiBold();
                                    table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(p.Line).Padding(3).AlignCenter().Text(t.Score.ToString()).FontSize(8.2f).FontColor(p.Navy);
                                    table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(p.Line).Padding(3).Text(t.Sub).FontSize(8.2f).FontColor(p.SubInk);
                                }
                            });
                        }
                        // An empty Caution is replaced by a note that no strong friction aspects
                        // were detected.
                        block.Item().PaddingTop(6).Text("留意点\u3000" + (string.IsNullOrWhiteSpace(pair.Summary) ? "特に強い摩擦アスペクトは検出されませんでした。" : pair.Summary)).FontSize(8.6f).LineHeight(1.5f).FontColor(p.Ink);
                    });
                }
                // Shown only when some pairs were left out, and it points readers to the matrix
                // instead.
                if (pairs.Count > MaxPairDetails)
                    column.Item().PaddingTop(12).Text($"※ 組み合わせが多いため、ペア詳細は{MaxPairDetails}組まで掲載しています。全体のご関係は前ページの相性マトリクスをご覧ください。").FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The closing page repeats the family name and appends a no-reproduction line to the profile's
    /// disclaimer.
    /// </summary>
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string familyName)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "結び・ご利用にあたって", null);
                column.Item().PaddingTop(12).Text(familyName + " 様のご家族・親しいご関係にある皆さまが、それぞれの持ち味を知り、日々の関わり方を見つめ直すきっかけになれば幸いです。本書の評価は優劣を示すものではなく、お互いを理解し合うためのヒントとしてご活用ください。").FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// IndexA and IndexB are positions in the request's member list, with IndexA always less than
    /// IndexB. The matrix matches on them, and Score drives both the grade symbol and the printed
    /// points.
    /// </summary>
    private sealed record MemberPair(
        int IndexA,
        int IndexB,
        FamilyMatrixMember A,
        FamilyMatrixMember B,
        int Score,
        string Summary,
        IReadOnlyList<(string Title, int Score, string Sub)> Themes);
}
