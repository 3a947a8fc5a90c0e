/*
 * Builds a QuestPDF document of astrology reading pages from a request, then either writes it to a
 * timestamped PDF in the output directory or renders every page to PNG bytes for preview. Both
 * entry points register the bundled fonts, build a PdfReportContext from the request's profile,
 * trial flag and design theme, and load optional layout settings before dispatching on the report
 * kind. The standard and lifetime builders wrap each chapter in a keyed descriptor, so saved
 * settings can reorder or drop chapters; they then append an optional custom chapter and the
 * closing page. Summary, annual and compatibility reports use a fixed page order. Most chapter
 * pages select rows from request.SummaryLines by their Group string and print a placeholder line
 * when none match.
 */
using WesternAstroPro.Application.Operations;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WesternAstroPro.Pdf;

/// <summary>
/// 西洋占星術版 PDF 帳票出力（QuestPDF）。
/// 帳票種別（標準版・要約版・年運・相性・一生）に応じてページを組み立て、PDF 出力とプレビュー用のページ画像化を行う（IReadingReportPreviewer 実装）。
/// </summary>
public sealed class WesternAstroPdfReportExporter : IReadingReportExporter, IReadingReportPreviewer
{
    /// <summary>
    /// Family name passed both to EnsureRegistered and to the context, so page text resolves to the
    /// bundled font files; the two uses must stay the same string.
    /// </summary>
    private const string FontName = "WesternAstroMincho";

    /// <summary>
    /// Looked up under resources/fonts next to the application base directory on every export or
    /// preview call.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf",
    };

    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Passed to AddClosingPage as the section heading for natal-style reports (standard, lifetime,
    /// summary, annual).
    /// </summary>
    private const string SummaryHeadingNatal = "総論";
    /// <summary>
    /// Used both as the closing heading for compatibility reports and as the first entry in the
    /// heading list given to the summary narrative.
    /// </summary>
    private const string SummaryHeadingCompatibility = "総合所見";

    /// <summary>
    /// Optional; when null, LoadLayoutSettings yields null, so chapters keep their default order
    /// and no custom chapter is added.
    /// </summary>
    private readonly IReportLayoutStore? _layoutStore;

    public WesternAstroPdfReportExporter(IReportLayoutStore? layoutStore = null)
    {
        _layoutStore = layoutStore;
    }

    /// <summary>
    /// Validates the request, makes sure the directory exists, builds the document for the request
    /// kind and writes it synchronously, then returns an already completed task carrying the path,
    /// the file size and a message built from the kind label.
    /// </summary>
    public Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // Cancellation is checked only here; once font registration and document generation start,
        // they run to completion.
        cancellationToken.ThrowIfCancellationRequested();

        var kind = request.Kind;
        // CreateDirectory does nothing when the directory already exists, so repeated exports into
        // the same folder need no extra check.
        Directory.CreateDirectory(request.OutputDirectory);

        // Any kind not listed falls to the standard label, matching the default branch in
        // BuildDocument, so the file label and the content stay in step.
        var suggested = kind switch
        {
            ReportExportKind.SummaryOnly => "要約版鑑定書",
            ReportExportKind.AnnualFortune => "年運レポート",
            ReportExportKind.Compatibility => "相性鑑定書",
            ReportExportKind.Lifetime => "一生鑑定書",
            _ => "標準版鑑定書",
        };
        // The name combines the customer, a local-clock timestamp to the second and the kind
        // label, and passes through MakeSafeFileName before being joined to the directory.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_{suggested}.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, fileName);

        // Must run before GeneratePdf so the FontName family is known when text is laid out.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // A null profile falls back to the default branding profile; the trial mark and footer
        // prefix texts are applied by the shared components when IsTrial is set.
        var ctx = new PdfReportContext(request.Profile ?? WesternAstroBranding.DefaultProfile, request.IsTrial, FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId), trialWatermark: "体験版　SAMPLE", trialFooter: "【体験版・SAMPLE】 ");

        var layoutSettings = LoadLayoutSettings();
        var document = BuildDocument(request, ctx, layoutSettings);
        document.GeneratePdf(outputPath);

        // The size is read back from disk after GeneratePdf has written the file, so it reflects
        // the actual output.
        var length = new FileInfo(outputPath).Length;
        return Task.FromResult(new ReportExportResultDto(outputPath, length, DateTimeOffset.Now, $"{suggested}（PDF）を作成しました。"));
    }

    /// <summary>
    /// Read on every call rather than cached, so changes saved through the store show up in the
    /// next export or preview.
    /// </summary>
    private ReportLayoutSettings? LoadLayoutSettings() => _layoutStore?.Load();

    /// <summary>
    /// Only the standard and lifetime builders receive layout settings; summary, annual and
    /// compatibility ignore saved chapter order and the custom chapter.
    /// </summary>
    private static Document BuildDocument(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        return request.Kind switch
        {
            ReportExportKind.SummaryOnly => BuildSummary(request, ctx),
            ReportExportKind.AnnualFortune => BuildAnnualFortune(request, ctx),
            ReportExportKind.Compatibility => BuildCompatibility(request, ctx),
            ReportExportKind.Lifetime => BuildLifetime(request, ctx, layoutSettings),
            _ => BuildStandard(request, ctx, layoutSettings),
        };
    }

    /// <summary>画面プレビュー用：鑑定情報を PDF にせず、各ページを画像（byte[]）として返す。</summary>
    public Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike ExportAsync, no output directory is required because nothing is written to disk.
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        cancellationToken.ThrowIfCancellationRequested();

        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        var ctx = new PdfReportContext(request.Profile ?? WesternAstroBranding.DefaultProfile, request.IsTrial, FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId), trialWatermark: "体験版　SAMPLE", trialFooter: "【体験版・SAMPLE】 ");

        // Uses the same builders as the PDF export, so the preview pages match the exported file
        // page for page.
        var document = BuildDocument(request, ctx, LoadLayoutSettings());
        // GenerateImages yields one PNG per laid-out page at 150 DPI; ToList renders them all
        // before the task is returned.
        var settings = new ImageGenerationSettings
        {
            RasterDpi = 150,
            ImageFormat = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.High,
        };
        return Task.FromResult<IReadOnlyList<byte[]>>(document.GenerateImages(settings).ToList());
    }

    /// <summary>
    /// Reorders and filters chapters by saved settings. Example: defaults [A,B,C,D], settings [C
    /// on, A off, C on, X on] gives C first; A is marked used but skipped; the second C is ignored;
    /// X matches nothing. The trailing pass then adds B and D, giving [C,B,D]. Disabled chapters
    /// disappear, chapters the settings never mention keep their default order at the end, the
    /// first setting for a key wins and unknown keys are ignored. ToDictionary requires descriptor
    /// keys to be unique.
    /// </summary>
    private static List<ChapterDescriptor> ApplyChapterLayout(List<ChapterDescriptor> all, IReadOnlyList<ReportChapterSetting>? settings)
    {
        // Null or empty settings return the very same list, so the default chapter order applies.
        if (settings == null || settings.Count == 0) return all;
        var byKey = all.ToDictionary(d => d.Key);
        var used = new HashSet<string>();
        var ordered = new List<ChapterDescriptor>();
        foreach (var s in settings)
        {
            // The key is marked used before Enabled is checked, so a disabled chapter also stays
            // out of the trailing append; swapping these two lines would bring disabled chapters
            // back at the end.
            if (!used.Add(s.Key)) continue;
            if (!s.Enabled) continue;
            if (byKey.TryGetValue(s.Key, out var d)) ordered.Add(d);
        }
        foreach (var d in all)
        {
            if (used.Add(d.Key)) ordered.Add(d);
        }
        return ordered;
    }

    /// <summary>
    /// Adds the custom page only when layout settings exist and both the title and the body are
    /// non-empty after trimming; the trimmed values are what get printed.
    /// </summary>
    private static void AppendCustomChapterIfPresent(IDocumentContainer container, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        if (layoutSettings is not { } s) return;
        var title = (s.CustomChapterTitle ?? "").Trim();
        var body = (s.CustomChapterBody ?? "").Trim();
        if (title.Length == 0 || body.Length == 0) return;
        AddCustomChapterPage(container, ctx, title, body);
    }

    /// <summary>
    /// The cover and closing pages are fixed at the start and end; only the chapters between them
    /// follow the saved StandardChapters order, with the custom chapter after them.
    /// </summary>
    private static Document BuildStandard(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        var chapters = BuildStandardChapterDescriptors(request, ctx);
        var ordered = ApplyChapterLayout(chapters, layoutSettings?.StandardChapters);

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "標準版　総合鑑定");
            // Each Render call may add one page, several pages or none; for example the chart and
            // day-calendar chapters add nothing when their SVG is missing.
            foreach (var chapter in ordered) chapter.Render(container);
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeadingNatal);
        });
    }

    /// <summary>標準版の章記述子を組み立てる（章順序のカスタム適用を可能にするため、各章の描画を記述子化する）。</summary>
    private static List<ChapterDescriptor> BuildStandardChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        // The same SummaryLines list feeds every table page; each page picks its rows by the group
        // names in its own array.
        var lines = request.SummaryLines;
        // Each key is matched against ReportChapterSetting.Key. Renaming one makes saved settings
        // for it stop matching, so the chapter drops back to its default position at the end of
        // the list. Keys must stay unique.
        return new List<ChapterDescriptor>
        {
            new("basic-info", container => AddBasicInfoPage(container, request, ctx)),
            new("chart", container => AddChartPage(container, request, ctx)),
            new("planets", container => PdfReportComponents.AddGroupTablePage(container, ctx, "天体の配置", "太陽・月・水星から冥王星までの星座と度数", lines,
                new[] { "天体", "10天体", "サイン", "ルミナリー" })),
            new("houses", container => PdfReportComponents.AddGroupTablePage(container, ctx, "ハウスの配置", "アセンダント・MCと12ハウスのカスプ・支配星", lines,
                new[] { "ハウス", "12ハウス", "アングル", "感受点" })),
            new("aspects", container => PdfReportComponents.AddGroupTablePage(container, ctx, "アスペクト", "天体どうしが結ぶ主要アスペクトとオーブ", lines,
                new[] { "アスペクト", "メジャーアスペクト", "オーブ" })),
            new("narrative", container => PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "鑑定本文", "出生図が描く、性質・才能・人生のテーマのすべて", null)),
            new("transits", container => PdfReportComponents.AddGroupTablePage(container, ctx, "トランジット（運行）", "現在の天体運行が出生図に与える影響", lines,
                new[] { "トランジット", "運行", "年運", "プログレス", "運勢" })),
            new("day-calendar", container => AddDayCalendarPage(container, request, ctx)),
            new("transit-strength", container => AddTransitStrengthGraphPage(container, request, ctx)),
            new("transit-guide", container => AddTransitCompleteGuidePage(container, request, ctx)),
            new("area-reading", container => AddAreaReadingPage(container, request, ctx)),
        };
    }

    /// <summary>
    /// 一生鑑定書：標準版に生涯サイクル展開章（人生周期総覧・10年ブロック年表・周期深読み・進行深読み）を追加する。
    /// </summary>
    private static Document BuildLifetime(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // Uses the separate LifetimeChapters setting, so the lifetime order is saved independently
        // of the standard report.
        var chapters = BuildLifetimeChapterDescriptors(request, ctx);
        var ordered = ApplyChapterLayout(chapters, layoutSettings?.LifetimeChapters);

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "一生鑑定書　生涯サイクル全展開");
            foreach (var chapter in ordered) chapter.Render(container);
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeadingNatal);
        });
    }

    /// <summary>
    /// Starts from a fresh standard list and appends four lifetime chapters, so by default they
    /// follow area-reading. Their keys must not collide with standard keys, or ApplyChapterLayout's
    /// ToDictionary throws.
    /// </summary>
    private static List<ChapterDescriptor> BuildLifetimeChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        var chapters = BuildStandardChapterDescriptors(request, ctx);
        chapters.Add(new ChapterDescriptor("cycle-overview", container => AddLifetimeCycleOverviewPage(container, request, ctx)));
        chapters.Add(new ChapterDescriptor("decade-blocks", container => AddLifetimeDecadeBlocksPages(container, request, ctx)));
        chapters.Add(new ChapterDescriptor("cycle-deepdive", container => AddLifetimeCycleDeepDivePage(container, request, ctx)));
        chapters.Add(new ChapterDescriptor("progression-deepdive", container => AddLifetimeProgressionDeepDivePage(container, request, ctx)));
        return chapters;
    }

    /// <summary>
    /// Renders the saved custom chapter on its own page under the fixed subtitle, one text item per
    /// paragraph.
    /// </summary>
    private static void AddCustomChapterPage(IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, "鑑定士からのメッセージ");
                // CRLF is normalised first so Windows line breaks split like plain LF. Empty lines
                // are dropped and entries trimmed, so "A\r\n\r\n B " becomes two paragraphs, "A"
                // and "B", each 14 points apart.
                var paragraphs = body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (paragraphs.Length == 0)
                {
                    column.Item().PaddingTop(14).Text(body).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                    return;
                }

                foreach (var para in paragraphs)
                {
                    column.Item().PaddingTop(14).Text(para).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Lays out every row of the 人生周期総覧 group in one three-column table: Label as the technique,
    /// Value as the age and Note as the timing.
    /// </summary>
    private static void AddLifetimeCycleOverviewPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var rows = request.SummaryLines.Where(l => l.Group == "人生周期総覧").ToList();
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "人生周期総覧", "木星・土星・天王星リターン、ドラゴンヘッド回帰の成立年齢を実算出した0〜100歳の年表");
                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f);
                }
                else
                {
                    column.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(3);
                        });
                        table.Header(header =>
                        {
                            foreach (var h in new[] { "技法", "成立年齢", "成立時期" })
                                header.Cell().Background(p.Navy).Padding(5).Text(h).SemiBold().FontColor(Colors.White).FontSize(9.5f);
                        });
                        var index = 0;
                        foreach (var row in rows)
                        {
                            // Alternate-row shading applies only when PremiumInnerPages is set;
                            // odd-indexed rows (second, fourth, …) take the Washi colour, and
                            // every row is white otherwise.
                            var bg = ctx.PremiumInnerPages && index % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Label).FontSize(9.5f).SemiBold().FontColor(p.Navy);
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Value).FontSize(9.5f);
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Note).FontSize(9f).FontColor(p.SubInk);
                            index++;
                        }
                    });
                }
                column.Item().PaddingTop(12).Text("※ 成立日はニュートン法による数値収束の実算出値です。天王星より外側の天体は複数回の逆行接近が起こりうるため、表の日付は代表的な1回分の目安です。").FontSize(9f).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// With no rows in the group, adds a single placeholder page; otherwise adds one page for every
    /// ten rows.
    /// </summary>
    private static void AddLifetimeDecadeBlocksPages(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var rows = request.SummaryLines.Where(l => l.Group == "10年ブロック年表").ToList();
        if (rows.Count == 0)
        {
            var p0 = ctx.Palette;
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx, "10年ブロック年表", "0〜100歳の進行の月・ソーラーアーク年表");
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f).FontColor(p0.Navy);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
            return;
        }

        var p = ctx.Palette;
        const int chunkSize = 10;
        // Chunk keeps row order and lets the last block be short; 101 rows give 11 blocks, the
        // last holding one row.
        var blocks = rows.Chunk(chunkSize).ToList();

        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            // The label comes only from the block index, not from the row labels or count: i = 2
            // gives 第3期（21〜30歳）, even when that block holds fewer than ten rows.
            var periodLabel = $"第{i + 1}期（{i * chunkSize + 1}〜{i * chunkSize + chunkSize}歳）";
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx, "10年ブロック年表　" + periodLabel, "各誕生日時点の進行の月（サイン・月相）とソーラーアークの成立アスペクト（オーブ1度）");
                    column.Item().PaddingTop(8).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(74);
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(5);
                        });
                        table.Header(header =>
                        {
                            foreach (var h in new[] { "年齢", "進行の月", "ソーラーアークの成立アスペクト" })
                                header.Cell().Background(p.Navy).Padding(4).Text(h).FontSize(8.6f).SemiBold().FontColor(Colors.White);
                        });
                        var index = 0;
                        foreach (var row in block)
                        {
                            // Unlike the cycle overview, shading here does not depend on
                            // PremiumInnerPages, and the index restarts at zero on each page.
                            var bg = index % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(row.Label).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(row.Value).FontSize(8.4f).FontColor(p.Navy);
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(row.Note).FontSize(8f).FontColor(p.SubInk);
                            index++;
                        }
                    });
                    column.Item().PaddingTop(10).Text("※ 進行はセカンダリ・プログレッション（1日1年法）、ソーラーアークは進行の太陽が動いた弧を全天体へ一律に加える技法です。いずれも傾向を読む参考技法で、断定ではありません。").FontSize(8.6f).FontColor(p.Navy);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>
    /// Renders the 周期深読み group; the group string must equal the Group value on the summary rows.
    /// </summary>
    private static void AddLifetimeCycleDeepDivePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
        => AddDeepDiveNarrativePages(container, ctx, request, "周期深読み", "主要トランジット周期の深読み", "解説文庫（プロプレミアム限定）が読み解く、生涯の主要な巡り");

    /// <summary>
    /// Renders the 進行深読み group through the same shared narrative layout.
    /// </summary>
    private static void AddLifetimeProgressionDeepDivePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
        => AddDeepDiveNarrativePages(container, ctx, request, "進行深読み", "進行の月相の深読み", "解説文庫（プロプレミアム限定）が読み解く、生涯を通じて移り変わる進行の月相");

    /// <summary>周期深読み・進行深読み等の深読みページを組み立てる共通処理（指定グループの行を項目ごとに見出し＋本文として描く）。</summary>
    private static void AddDeepDiveNarrativePages(IDocumentContainer container, PdfReportContext ctx, ReportExportRequest request, string group, string pageTitle, string subtitle)
    {
        // Keeps SummaryLines order; each row becomes a section heading of the form Label（Value）
        // followed by its Note as body text.
        var rows = request.SummaryLines.Where(l => l.Group == group).ToList();
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, pageTitle, subtitle);
                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f).FontColor(p.Navy);
                }
                else
                {
                    foreach (var row in rows)
                    {
                        column.Item().PaddingTop(15).Element(e => PdfReportComponents.SectionHeading(e, ctx, $"{row.Label}（{row.Value}）"));
                        column.Item().PaddingTop(6).Text(row.Note).FontSize(10.5f).LineHeight(1.72f).FontColor(p.Ink);
                    }
                }
                column.Item().PaddingTop(12).Text("※ 解説文庫は西洋占星術の通説的解釈を独自にまとめた参考資料であり、将来の結果を保証するものではありません。").FontSize(9f).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Fixed order of cover, one combined table over seven groups, narrative and closing. The
    /// narrative and closing both use the stripped text, so deep-dive sections never reach either
    /// page.
    /// </summary>
    private static Document BuildSummary(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "要約版　鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "出生図の要点", "太陽・月・アセンダントと主要な天体配置", lines,
                new[] { "天体", "10天体", "サイン", "ルミナリー", "ハウス", "アングル", "感受点" });
            // 解析文から深読み節を除いた抜粋のみを使う。
            var summaryText = StripDeepDiveSections(request.ReadingText);
            // Passes an explicit heading list to the narrative pages, whereas the standard
            // narrative chapter passes null.
            PdfReportComponents.AddReadingNarrativePages(container, ctx, summaryText, "本質と活かし方", "あなたの軸となる性質と人生の指針", new[] { SummaryHeadingCompatibility, "太陽", "月", "アセンダント", "性格", "才能", "開運" });
            PdfReportComponents.AddClosingPage(container, ctx, summaryText, SummaryHeadingNatal);
        });
    }

    /// <summary>
    /// Adds the basic info page but no chart page; the day calendar appears only when a calendar
    /// SVG was supplied.
    /// </summary>
    private static Document BuildAnnualFortune(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "年運レポート");
            AddBasicInfoPage(container, request, ctx);
            PdfReportComponents.AddGroupTablePage(container, ctx, "トランジット（運行）", "今期の天体運行と出生図への影響", lines,
                new[] { "トランジット", "運行", "年運", "運勢" });
            PdfReportComponents.AddGroupTablePage(container, ctx, "プログレス（進行図）", "一日一年法による進行天体の動き", lines,
                new[] { "プログレス", "進行図", "ソーラーアーク" });
            var annualText = StripDeepDiveSections(request.ReadingText);
            PdfReportComponents.AddReadingNarrativePages(container, ctx, annualText, "運勢の読み解き", "時の流れに沿った運気の指針",
                new[] { "トランジット", "年運", "今年の運勢", "進行", "テーマ", "開運" });
            AddDayCalendarPage(container, request, ctx);
            PdfReportComponents.AddClosingPage(container, ctx, annualText, SummaryHeadingNatal);
        });
    }

    /// <summary>
    /// Closes with SummaryHeadingCompatibility instead of the natal heading, so the closing page is
    /// keyed to the compatibility summary section.
    /// </summary>
    private static Document BuildCompatibility(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "相性鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "二人の出生図", "それぞれの太陽・月・アセンダントとシナストリーの対照", lines,
                new[] { "天体", "10天体", "サイン", "ハウス", "アングル", "シナストリー", "相性" });
            var compatibilityText = StripDeepDiveSections(request.ReadingText);
            PdfReportComponents.AddReadingNarrativePages(container, ctx, compatibilityText, "相性の読み解き", "二つの出生図が織りなす関係性",
                new[] { SummaryHeadingCompatibility, "相性", "シナストリー", "コンポジット", "恋愛", "結婚", "つきあい方" });
            // Comes after the narrative and before the closing page; its content comes from
            // SummaryLines rows, so stripping deep-dive sections from the reading text does not
            // remove it.
            AddCompatibilitySynastryDeepDivePage(container, request, ctx);
            PdfReportComponents.AddClosingPage(container, ctx, compatibilityText, SummaryHeadingCompatibility);
        });
    }

    /// <summary>相性鑑定の末尾：シナストリー（二人の天体が結ぶ主なテーマ）深読みを閉じの文の前に載せる。</summary>
    private static void AddCompatibilitySynastryDeepDivePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Same layout as AddDeepDiveNarrativePages, but with its own group, a placeholder that
        // refers to compatibility readings and a disclaimer about relationships.
        var rows = request.SummaryLines.Where(l => l.Group == "シナストリー深読み").ToList();
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "シナストリー深読み", "解説文庫（プロプレミアム限定）が読み解く、二人の天体が結ぶ主なテーマ");
                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("該当データなし（相性鑑定実行後に出力されます）").FontSize(9.5f).FontColor(p.Navy);
                }
                else
                {
                    foreach (var row in rows)
                    {
                        column.Item().PaddingTop(15).Element(e => PdfReportComponents.SectionHeading(e, ctx, $"{row.Label}（{row.Value}）"));
                        column.Item().PaddingTop(6).Text(row.Note).FontSize(10.5f).LineHeight(1.72f).FontColor(p.Ink);
                    }
                }
                column.Item().PaddingTop(12).Text("※ 解説文庫は西洋占星術の通説的解釈を独自にまとめた参考資料であり、将来の関係を保証するものではありません。").FontSize(9f).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>要約版・年運レポート・相性鑑定書の解析文から、見出しに「深読み」を含む節を除外する。</summary>
    internal static string? StripDeepDiveSections(string? readingText)
    {
        // Null, empty or whitespace-only text is returned unchanged, without splitting.
        if (string.IsNullOrWhiteSpace(readingText)) return readingText;
        // Rebuilds the text from the ordered sections. Example: sections (総論,a), (周期深読み,b), (性格,c)
        // give "【総論】\na\n\n【性格】\nc\n\n"; every kept section is written with its title in 【】, then
        // a newline, the body and a blank line.
        var sections = PdfReportComponents.SplitReadingTextOrdered(readingText);
        var sb = new System.Text.StringBuilder();
        foreach (var (sectionTitle, sectionBody) in sections)
        {
            // Ordinal Contains drops any section whose title includes 深読み anywhere, not only
            // titles that start with it.
            if (sectionTitle.Contains("深読み", StringComparison.Ordinal)) continue;
            sb.Append('【').Append(sectionTitle).Append('】').Append('\n');
            sb.Append(sectionBody).Append('\n').Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Key ties a chapter to saved layout settings; Render adds that chapter's pages, possibly
    /// none, to the document container.
    /// </summary>
    private sealed record ChapterDescriptor(string Key, Action<IDocumentContainer> Render);

    #region 章の Compose メソッド

    /// <summary>
    /// The title, rule, emblem and message are fixed; only the subtitle changes with the report
    /// kind.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, string subtitle)
    {
        PdfReportComponents.AddClassicCoverPage(container, ctx, request.CustomerName, request.Theme, request.RuleSetName,
            new PdfReportComponents.ClassicCoverContent(
                Title: "西　洋　占　星　術　鑑　定　書",
                Rule: "―　出生図が照らす、あなたの本質と人生のテーマ　―",
                Emblem: "星",
                Subtitle: subtitle,
                Message: "本書は西洋占星術に基づく鑑定の参考資料です。"));
    }

    /// <summary>
    /// One key/value table of request fields plus a fixed explanatory box; nothing here depends on
    /// SummaryLines.
    /// </summary>
    private static void AddBasicInfoPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "基本情報と計算条件", null);
                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });

                    // The honorific 様 is appended here, so CustomerName is expected without it.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定テーマ", request.Theme);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", request.RuleSetName);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "暦の基準", "出生日時・出生地から天体位置を算出（出生地のタイムゾーン基準）");
                    // Uses the local clock when the page is composed, which is a separate reading
                    // from the timestamp in the export file name.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text(
                    "西洋占星術は、生年月日・出生時刻・出生地から、その瞬間の天空における太陽・月・惑星の位置を" +
                    "出生図（ホロスコープ）として描き出す象徴の体系です。10天体が在泊するサイン（星座）とハウス、天体どうしが結ぶアスペクト、" +
                    "アセンダントやMCといったアングルから、性質・才能・人生のテーマと運気の流れを読み解きます。" +
                    "ハウスの分割法やオーブの取り方は流派により異なるため、本書では上記の流派設定（参考値）で算出しています。")
                    .FontSize(10.5f).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Returns without adding a page when ChartSvgs is null or empty, so the chart chapter silently
    /// drops out. The first SVG is the main chart at width 404; the second and third are optional
    /// companion figures, and a fourth, if present, is used only by the transit strength page.
    /// </summary>
    private static void AddChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        if (svgs == null || svgs.Count <= 0) return;

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "出生図（ホロスコープ）", "12サインと12ハウスに配置された天体とアスペクト");

                column.Item().PaddingTop(8)
                    .Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .AlignCenter()
                    .Width(404)
                    .Svg(svgs[0]);

                // The second figure gets one share of the row and the third gets two, with a
                // 12-point gap added only when the third figure exists.
                if (svgs.Count > 1)
                {
                    column.Item().PaddingTop(10).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("エレメント・クオリティ").FontSize(11).SemiBold().FontColor(p.Navy);
                            col.Item().PaddingTop(4)
                                .Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8)
                                .Svg(svgs[1]);
                        });
                        if (svgs.Count > 2)
                        {
                            row.ConstantItem(12);
                            row.RelativeItem(2).Column(col =>
                            {
                                col.Item().Text("アスペクトの傾向").FontSize(11).SemiBold().FontColor(p.Navy);
                                col.Item().PaddingTop(4)
                                    .Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8)
                                    .Svg(svgs[2]);
                            });
                        }
                    });
                }

                column.Item().PaddingTop(10).Text("※ 図は出生図から自動生成したものです。ハウス分割法・オーブ・天体記号の扱いは流派により異なります（参考値）。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDayCalendarPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // No calendar SVG means no page; a null title falls back to the default subtitle.
        if (string.IsNullOrWhiteSpace(request.DayCalendarSvg)) return;

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "日運カレンダー", request.DayCalendarTitle ?? "各日の運気の目安");

                column.Item().PaddingTop(12)
                    .Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Svg(request.DayCalendarSvg);

                // The legend uses fixed hex colours instead of palette entries, so it looks the
                // same under every design theme.
                column.Item().PaddingTop(10).Row(row =>
                {
                    row.AutoItem().Text("◎ 最良").FontSize(9.5f).FontColor("#1F9D57");
                    row.ConstantItem(16);
                    row.AutoItem().Text("○ 良").FontSize(9.5f).FontColor("#2F77C7");
                    row.ConstantItem(16);
                    row.AutoItem().Text("△ 要注意").FontSize(9.5f).FontColor("#D8943B");
                    row.ConstantItem(16);
                    row.AutoItem().Text("・ 平").FontSize(9.5f).FontColor("#6B7280");
                });

                column.Item().PaddingTop(8).Text("※ ご本人の出生図と各日の天体運行（トランジット）の関係から算出した個人化の目安です（西洋占星術の枠内。暦注・方位は含みません）。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// トランジット強度グラフ：チャート SVG の4枚目（外惑星アスペクトの接近・正確・離反を月次で帯状に描いた図）を 404 幅で載せる。
    /// 図が無い場合は該当データなしの文言を表示する。
    /// </summary>
    private static void AddTransitStrengthGraphPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Unlike the chart page, this always adds a page and shows the placeholder when the figure
        // is missing.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "トランジット強度グラフ", "外惑星が向こう1年でネイタル主要点へ作るアスペクトの接近・正確・離反を月次で帯グラフ化");

                var p = ctx.Palette;
                // Needs at least four SVGs and a non-blank fourth one; with three or fewer the
                // placeholder text is shown instead.
                if (request.ChartSvgs is { Count: > 3 } svgs && !string.IsNullOrWhiteSpace(svgs[3]))
                {
                    column.Item().PaddingTop(10)
                        .Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                        .AlignCenter()
                        .Width(404)
                        .Svg(svgs[3]);
                }
                else
                {
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f).FontColor(p.Navy);
                }

                column.Item().PaddingTop(12).Text("※ 本図は独自の可視化であり、特定流派固有の図法ではありません。トランジット・カレンダー（既存機能）の集計に基づく参考値です。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// プレミアム章「トランジット完全ガイド」：木星〜冥王星がネイタルの太陽・月・ASC・MCへ作るアスペクトの意味を、
    /// 要約行の「トランジット完全ガイド」グループから読み物として並べる。
    /// </summary>
    private static void AddTransitCompleteGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // The first argument is the SummaryLines group name, so renaming it here or in the data
        // separates the page from its rows.
        AddPremiumGuideNarrativePages(container, ctx, request, "トランジット完全ガイド", "トランジット完全ガイド（外惑星×ネイタル主要点）",
            "木星から冥王星までの外惑星が、ネイタルの太陽・月・ASC・MCへ作るアスペクトの意味を体系的に整理します");
    }

    /// <summary>
    /// プレミアム章「領域リーディング」：12ハウスを「人生領域」として章化したもの。
    /// 要約行の「領域リーディング」グループを読み物として並べる。
    /// </summary>
    private static void AddAreaReadingPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Same shared layout as the transit guide, fed by the 領域リーディング group.
        AddPremiumGuideNarrativePages(container, ctx, request, "領域リーディング", "領域リーディング（12ハウス×人生領域）",
            "12ハウスを12の人生領域に整理し、出生図の天体配置と重ねて読み解きます");
    }

    /// <summary>プレミアム章（トランジット完全ガイド・領域リーディング）の本文ページを組み立てる共通処理。</summary>
    private static void AddPremiumGuideNarrativePages(IDocumentContainer container, PdfReportContext ctx, ReportExportRequest request, string group, string pageTitle, string subtitle)
    {
        // Like the deep-dive pages, but each heading shows only Label (Value is not printed) and
        // the body is set slightly smaller.
        var rows = request.SummaryLines.Where(l => l.Group == group).ToList();
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, pageTitle, subtitle);
                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f).FontColor(p.Navy);
                }
                else
                {
                    foreach (var row in rows)
                    {
                        column.Item().PaddingTop(15).Element(e => PdfReportComponents.SectionHeading(e, ctx, row.Label));
                        column.Item().PaddingTop(6).Text(row.Note).FontSize(10.2f).LineHeight(1.72f).FontColor(p.Ink);
                    }
                }
                column.Item().PaddingTop(12).Text("※ 本章は既存の計算結果・既存の鑑定文マスターの組み合わせによる独自の整理であり、特定流派固有の技法や新しい占術判定ではありません。")
                    .FontSize(9f).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    #endregion
}
