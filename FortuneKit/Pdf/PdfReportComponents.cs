/*
 * The building blocks every PDF report shares: page set-up (A4, margins, the theme's text style
 * and, in trial mode, the watermark over each page), the footer (trial prefix, brand and
 * practitioner), page headings and section bands, key/value rows, and whole pages (the classic
 * cover, a table of reading lines picked by group, the reading text as headed paragraphs, and the
 * closing page with the summary section, disclaimer and signature). Reading texts are split into
 * sections at lines of the form 【見出し】. The methods are extension methods, so callers may use
 * either form.
 */
using System.Text;
using FortuneKit.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

/// <summary>帳票共通の部品（ページ設定・見出し・表・表紙・本文・結び）。</summary>
public static class PdfReportComponents
{
    private const string NoData = "該当データなし（鑑定実行後に出力されます）";
    private static readonly char[] InvalidFileNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>表紙の文言（題名・飾り文・紋・副題・添え書き）。</summary>
    public sealed record ClassicCoverContent(string Title, string Rule, string Emblem, string Subtitle, string Message);

    /// <summary>ページ設定（余白・本文の既定書式・テーマの地色・体験版の透かし）。各ページの最初に呼ぶ。</summary>
    public static void ConfigurePage(this PageDescriptor page, PdfReportContext ctx)
    {
        // Margins are 42 points on every side. QuestPDF's default unit is the point, so on A4
        // about 84 points of width and height go to margins.
        page.Margin(42);
        // Inner pages get the theme tint only when the theme has premium inner pages. Every theme
        // in ReportDesignThemes.All has that flag off, so for those themes inner pages keep the
        // default background. The cover sets its tint on its own.
        if (ctx.PremiumInnerPages && !string.IsNullOrEmpty(ctx.DesignTheme.PageTint)) page.PageColor(ctx.DesignTheme.PageTint);
        // This is the base style for every text on the page: the theme font family, size 10 and
        // the Ink colour. Individual Text calls override size, weight and colour on top of it.
        page.DefaultTextStyle(x => x.FontFamily(ctx.FontFamilyName).FontSize(10).FontColor(ctx.Palette.Ink));
        if (ctx.IsTrial)
        {
            // The watermark sits on the Foreground layer, so it is drawn over the page content.
            // The colour uses QuestPDF's #AARRGGBB form; its leading byte is the alpha channel,
            // which keeps the content beneath visible.
            page.Foreground().PaddingTop(330).AlignCenter().Text(ctx.TrialWatermark).FontSize(54).Bold().FontColor("#40A0A0A0");
        }
    }

    /// <summary>フッター（体験版の接頭辞・屋号・鑑定士名）。各ページの最後に呼ぶ。</summary>
    public static void AddFooter(this PageDescriptor page, PdfReportContext ctx)
    {
        // Without a practitioner name this part is empty. The Where on the next line then drops
        // it, so the footer has no stray separator.
        var name = string.IsNullOrWhiteSpace(ctx.Profile.PractitionerName) ? "" : "鑑定士　" + ctx.Profile.PractitionerName;
        var text = string.Join("　", new[] { ctx.Profile.Brand, name }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // In trial mode the trial prefix is put directly before the joined text, with no separator
        // added.
        page.Footer().BorderTop(0.6f).BorderColor(ctx.Palette.Line).PaddingTop(4).AlignCenter()
            .Text((ctx.IsTrial ? ctx.TrialFooter : "") + text).FontSize(8).FontColor(ctx.Palette.SubInk);
    }

    /// <summary>ページ見出し（えんじの縦帯・題名・副題・下線）。副題が null なら題名のみ。</summary>
    public static void AddHeading(this ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null)
    {
        var p = ctx.Palette;
        column.Item().Row(row =>
        {
            // The 5-point Enji bar and the 9-point gap put the title 14 points in from the left
            // edge.
            row.ConstantItem(5).Background(p.Enji);
            row.ConstantItem(9);
            row.RelativeItem().Text(title).FontSize(17).Bold().FontColor(p.Navy);
        });
        // The subtitle is skipped when it is null, empty or whitespace only.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            // PaddingLeft(14) equals the bar (5) plus the gap (9), so the subtitle lines up with
            // the title text above it.
            column.Item().PaddingTop(4).PaddingLeft(14).Text(subtitle).FontSize(9.5f).FontColor(p.SubInk);
        }
        column.Item().PaddingTop(6).LineHorizontal(1.2f).LineColor(p.Navy);
    }

    /// <summary>セクション見出し帯。</summary>
    public static void SectionHeading(IContainer container, PdfReportContext ctx, string text)
        => container.Background(ctx.Palette.Deep).PaddingVertical(4).PaddingHorizontal(8).Text(text).FontSize(11.5f).Bold().FontColor(Colors.White);

    /// <summary>2列の表に項目名と値の1行を加える。</summary>
    public static void AddKeyValueRow(this TableDescriptor table, PdfReportContext ctx, string key, string value)
    {
        var p = ctx.Palette;
        // Each call adds exactly two cells, and QuestPDF fills cells in order, so the table must
        // define two columns for each call to make one row. The key cell alone gets the Washi
        // fill.
        table.Cell().Background(p.Washi).BorderBottom(0.6f).BorderColor(p.Line).Padding(6).Text(key).FontSize(9.5f).SemiBold().FontColor(p.Navy);
        table.Cell().BorderBottom(0.6f).BorderColor(p.Line).Padding(6).Text(value).FontSize(10).FontColor(p.Ink);
    }

    /// <summary>指定グループの行（項目・内容・備考）を一つの表にしたページ。該当行が無ければその旨を表示する。</summary>
    public static void AddGroupTablePage(this IDocumentContainer container, PdfReportContext ctx, string title, string subtitle, IReadOnlyList<ReadingLineDto> lines, string[] groups)
    {
        // Only lines whose Group exactly equals one of the given groups are kept. They stay in the
        // order of the input list, not in the order of the groups array.
        var rows = lines.Where(l => groups.Contains(l.Group)).ToList();
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, title, subtitle);
                if (rows.Count == 0)
                {
                    // The return below ends only the column content. The footer is still added
                    // after the Content lambda.
                    column.Item().PaddingTop(12).Text(NoData).FontSize(9.5f).FontColor(p.Navy);
                    return;
                }
                // LineHeight 1.35 is set once here and is inherited by every cell of the table.
                column.Item().PaddingTop(12).DefaultTextStyle(x => x.LineHeight(1.35f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The widths are in the ratio 3:4:5 of a 12-part total: about 25%, 33% and
                        // 42% of the content width.
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(4);
                        columns.RelativeColumn(5);
                    });
                    // The header is declared through Header rather than as ordinary cells, so
                    // QuestPDF repeats it at the top of each page when the table runs over several
                    // pages.
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "項目", "内容", "備考" })
                            header.Cell().Background(p.Navy).Padding(5).Text(h).FontSize(9).SemiBold().FontColor(Colors.White);
                    });
                    for (var i = 0; i < rows.Count; i++)
                    {
                        // Shading alternates only with premium inner pages. Rows at index 1, 3, 5
                        // and so on (the 2nd, 4th, …) get Washi, and the rest stay white.
                        var bg = ctx.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(5).Text(rows[i].Label).FontSize(9.5f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(5).Text(rows[i].Value).FontSize(9.5f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(5).Text(rows[i].Note).FontSize(8.8f).FontColor(p.SubInk);
                    }
                });
            });
            page.AddFooter(ctx);
        });
    }

    /// <summary>
    /// 鑑定文を節ごとの見出しと段落で組むページ（長ければ次ページへ続く）。headingOrder が null なら全節を順に、
    /// 指定があればその語を見出しに含む節をその順で載せる（一つも合わなければ全節）。
    /// </summary>
    public static void AddReadingNarrativePages(this IDocumentContainer container, PdfReportContext ctx, string? readingText, string title, string subtitle, string[]? headingOrder)
    {
        // The sections keep their order in the reading text, including an untitled leading section
        // if one exists.
        var sections = SplitReadingTextOrdered(readingText);
        if (headingOrder != null)
        {
            // Each keyword in headingOrder selects, in text order, every section whose title
            // contains it. Distinct keeps only the first place of a section matched by more than
            // one keyword. Example: keywords ["恋愛", "仕事"] with titles "仕事運" then "恋愛と仕事" yields
            // "恋愛と仕事", then "仕事運". Sections that match no keyword are dropped.
            var chosen = headingOrder.SelectMany(k => sections.Where(s => s.Title.Contains(k, StringComparison.Ordinal))).Distinct().ToList();
            // When no keyword matches at all, every section is shown rather than an empty page.
            if (chosen.Count > 0) sections = chosen;
        }
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, title, subtitle);
                // With no sections the NoData note appears, and the loop below adds nothing.
                if (sections.Count == 0)
                {
                    column.Item().PaddingTop(12).Text(NoData).FontSize(9.5f).FontColor(ctx.Palette.Navy);
                }
                foreach (var (heading, body) in sections)
                {
                    // The untitled leading section is printed as paragraphs only, without a
                    // heading band.
                    if (heading.Length > 0) column.Item().PaddingTop(16).Element(e => SectionHeading(e, ctx, heading));
                    AddParagraphs(column, ctx, body);
                }
            });
            page.AddFooter(ctx);
        });
    }

    /// <summary>結びのページ：見出しが summaryHeading で始まる節、免責文、屋号と鑑定士名。</summary>
    public static void AddClosingPage(this IDocumentContainer container, PdfReportContext ctx, string? readingText, string summaryHeading)
    {
        // At most one section is used: the first whose title starts with summaryHeading, compared
        // ordinally. If none matches, the page goes straight to the disclaimer and signature.
        var summary = SplitReadingTextOrdered(readingText).Where(s => s.Title.StartsWith(summaryHeading, StringComparison.Ordinal)).Take(1).ToList();
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, "むすび", "鑑定のまとめと鑑定士より");
                foreach (var (heading, body) in summary)
                {
                    column.Item().PaddingTop(16).Element(e => SectionHeading(e, ctx, heading));
                    AddParagraphs(column, ctx, body);
                }
                if (!string.IsNullOrWhiteSpace(ctx.Profile.Disclaimer))
                {
                    column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                        .Text(ctx.Profile.Disclaimer).FontSize(9).LineHeight(1.6f).FontColor(p.SubInk);
                }
                // The brand line is always added, unlike the disclaimer and the practitioner name,
                // which are left out when blank.
                column.Item().PaddingTop(28).AlignCenter().Text(ctx.Profile.Brand).FontSize(13).SemiBold().FontColor(p.Navy);
                if (!string.IsNullOrWhiteSpace(ctx.Profile.PractitionerName))
                {
                    column.Item().PaddingTop(6).AlignCenter().Text("鑑定士　" + ctx.Profile.PractitionerName).FontSize(11);
                }
            });
            page.AddFooter(ctx);
        });
    }

    /// <summary>証書風の表紙（題名・紋・帳票名・お名前・テーマ・流派・作成日・屋号）。</summary>
    public static void AddClassicCoverPage(this IDocumentContainer container, PdfReportContext ctx, string customerName, string theme, string ruleSetName, ClassicCoverContent content)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            // The cover applies the tint whenever the theme has one, whatever PremiumInnerPages
            // says. This runs after ConfigurePage, so on premium themes it sets the same colour a
            // second time.
            if (!string.IsNullOrEmpty(ctx.DesignTheme.PageTint)) page.PageColor(ctx.DesignTheme.PageTint);
            page.Content().Column(column =>
            {
                column.Item().PaddingTop(70).AlignCenter().Text(content.Title).FontSize(24).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(12).AlignCenter().Text(content.Rule).FontSize(10).FontColor(p.SubInk);
                column.Item().PaddingTop(40).AlignCenter().Width(104).Border(2).BorderColor(p.Enji).Padding(16).AlignCenter()
                    .Text(content.Emblem).FontSize(48).Bold().FontColor(p.Enji);
                column.Item().PaddingTop(36).AlignCenter().Text(content.Subtitle).FontSize(16).SemiBold().FontColor(p.Deep);
                column.Item().PaddingTop(40).AlignCenter().Text(customerName + "　様").FontSize(22).Bold().FontColor(p.Navy);
                // Gold is the same colour as Enji, so this rule repeats the emblem frame colour.
                column.Item().PaddingTop(10).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                column.Item().PaddingTop(28).PaddingHorizontal(60).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The key column is fixed at 110 points, and the value column takes the
                        // remaining width.
                        columns.ConstantColumn(110);
                        columns.RelativeColumn();
                    });
                    table.AddKeyValueRow(ctx, "鑑定テーマ", theme);
                    table.AddKeyValueRow(ctx, "使用流派", ruleSetName);
                    // The date is the local clock at render time. Month and day are not
                    // zero-padded, so month 3, day 5 prints as 3月5日.
                    table.AddKeyValueRow(ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(36).AlignCenter().Text(content.Message).FontSize(9.5f).FontColor(p.SubInk);
                column.Item().PaddingTop(8).AlignCenter().Text(ctx.Profile.Brand).FontSize(13).SemiBold().FontColor(p.Navy);
            });
            page.AddFooter(ctx);
        });
    }

    /// <summary>
    /// 鑑定文を 【見出し】 の行で節に分ける（出現順）。最初の見出しより前の文は見出しが空の節になる。
    /// </summary>
    public static IReadOnlyList<(string Title, string Body)> SplitReadingTextOrdered(string? text)
    {
        var sections = new List<(string Title, string Body)>();
        // Null, empty or whitespace-only text gives an empty list, and callers then show NoData.
        if (string.IsNullOrWhiteSpace(text)) return sections;
        // A null title means no heading has been seen yet. Flush uses this to tell leading text,
        // which gets title "", apart from a real section.
        string? title = null;
        var body = new StringBuilder();
        void Flush()
        {
            var trimmed = body.ToString().Trim();
            // A section is added if it has a heading, even with an empty body, or if it has
            // non-blank body text. Whitespace-only text before the first heading is therefore
            // dropped.
            if (title != null || trimmed.Length > 0) sections.Add((title ?? "", trimmed));
            body.Clear();
        }
        // \r\n is turned into \n before the split, so Windows line ends do not leave \r on each
        // line.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // A heading line, after trimming, must be longer than 2 characters, start with 【 and
            // have its first 】 as the last character. "【総合運】" qualifies. "【】", "【A】B" and "【A】【B】"
            // do not, and are treated as body text.
            if (line.Length > 2 && line[0] == '【' && line.IndexOf('】') == line.Length - 1)
            {
                Flush();
                // The title is the text between the brackets, trimmed: "【 総合運 】" becomes "総合運".
                title = line[1..^1].Trim();
            }
            else
            {
                // The raw, untrimmed line is kept. Trimming happens later, in Flush for the whole
                // body and in AddParagraphs for each line.
                body.Append(raw).Append('\n');
            }
        }
        // This final Flush stores the section still being collected when the text ends.
        Flush();
        return sections;
    }

    /// <summary>ファイル名に使えない文字（Windows の禁止文字・制御文字）を _ に置き換える。</summary>
    public static string MakeSafeFileName(string name)
        => new string(name.Select(c => c < 32 || InvalidFileNameChars.Contains(c) ? '_' : c).ToArray()).Trim();

    private static void AddParagraphs(ColumnDescriptor column, PdfReportContext ctx, string body)
    {
        // Each non-blank line becomes its own paragraph, and blank lines are discarded. Paragraph
        // spacing therefore comes only from PaddingTop(6), not from blank lines in the text.
        foreach (var paragraph in body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            column.Item().PaddingTop(6).Text(paragraph).FontSize(10.2f).LineHeight(1.7f).FontColor(ctx.Palette.Ink);
        }
    }
}
