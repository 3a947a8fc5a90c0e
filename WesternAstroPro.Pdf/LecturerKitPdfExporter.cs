/*
 * Builds one instructor PDF with two halves from a single request: a student worksheet with blanks
 * and an answer key with those blanks filled in. Export checks the request, registers the bundled
 * font and builds one PdfReportContext, and every page method draws with it. It then adds the
 * worksheet half (cover, steps with blanks, quiz without answers) and the answer half (cover,
 * filled-in steps, FAQ, quiz with answers). The only differences between the two halves are the
 * isAnswerHalf and reveal flags. After writing the file, Export reads it back to get the page
 * count and size for the result.
 */
using FortuneKit.Domain;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.IO;
using System.Linq;
using WesternAstroPro.Application.Operations;

namespace WesternAstroPro.Pdf;

public sealed class LecturerKitPdfExporter : ILecturerKitPdfExporter
{
    /// <summary>
    /// Looked up under resources/fonts next to the application binaries and registered under
    /// FontName, which the context hands to every page.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    private const string FontName = "WesternAstroMincho";
    private const bool IsPremiumBuild = true;
    private const string UsageNote = "※ 本教材は受講生への配布可。教材そのものの転売はご遠慮ください。";

    public LecturerKitPdfResult Export(LecturerKitPdfRequest request)
    {
        // Only the steps are required, because the FAQ and quiz page methods skip themselves when
        // their lists are empty.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        if (request.Steps.Count == 0)
            throw new ArgumentException("Steps are required.", nameof(request));

        // The directory is created before GeneratePdf writes into it; CreateDirectory does nothing
        // if it already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        // Must run before the document is built, because every page draws with the font registered
        // under FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A null Profile falls back to the default branding; the trial flag and the two trial
        // labels travel with the context into the shared page components.
        var ctx = new PdfReportContext(
            request.Profile ?? WesternAstroBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            WesternAstroProPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        // Only Intermediate maps to 中級; every other level value, including an unexpected one, is
        // treated as 初級.
        var levelLabel = request.Level == LecturerKitLevel.Intermediate ? "中級" : "初級";
        // Counted once and reused on both cover pages and in the result message; for example, 12
        // steps with 2 masked gives 2.
        var maskedCount = request.Steps.Count(s => s.IsMasked);

        // Each Add call adds at most one page definition, but content can flow onto extra pages,
        // and the FAQ and quiz calls may add nothing. The smallest output is therefore two covers
        // plus two steps pages.
        var document = Document.Create(container =>
        {
            // Worksheet half: the blank version handed out to students.
            AddLecturerCoverPage(container, ctx, request, levelLabel, maskedCount, isAnswerHalf: false);
            AddLecturerStepsPage(container, ctx, request, reveal: false);
            AddLecturerQuizPage(container, ctx, request, reveal: false);

            // Answer half: identical teaching walkthrough, blanks filled in — the instructor's
            // answer key for grading / review when handing the worksheet back.
            AddLecturerCoverPage(container, ctx, request, levelLabel, maskedCount, isAnswerHalf: true);
            AddLecturerStepsPage(container, ctx, request, reveal: true);
            AddLecturerFaqPage(container, ctx, request);
            AddLecturerQuizPage(container, ctx, request, reveal: true);
        });

        // The timestamp down to the second keeps repeated exports from overwriting each other. The
        // whole name, including the free-text label, goes through MakeSafeFileName.
        var safeName = PdfReportComponents.MakeSafeFileName(
            $"{request.MaterialLabel}_{request.Birth:yyyyMMdd}_{levelLabel}_{DateTime.Now:yyyyMMdd_HHmmss}_講師キット.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, safeName);
        document.GeneratePdf(outputPath);
        // The page count is read from the written file because the number of pages depends on how
        // the content flowed.
        int pageCount = PdfPageCounter.Count(outputPath);
        var fileSize = new FileInfo(outputPath).Length;
        return new LecturerKitPdfResult(outputPath, fileSize, pageCount, maskedCount, DateTimeOffset.Now,
            $"講師キットPDF（{levelLabel}・穴埋め{maskedCount}箇所・{pageCount}頁）を作成しました。");
    }

    private static void AddLecturerCoverPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request, string levelLabel, int maskedCount, bool isAnswerHalf)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "西洋占星術　講師キット",
                    isAnswerHalf ? "解答編（講師用）" : "ワークシート（受講生用）");

                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(110);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "教材ラベル", request.MaterialLabel);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "生年月日", $"{request.Birth:yyyy年M月d日}");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "性別", GenderLabel(request.Gender));
                    // The suffix is chosen by comparing against the label text from Export, so
                    // renaming 初級 there also changes which description appears here.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "穴埋めレベル", levelLabel +
                        (levelLabel == "初級" ? "（太陽星座・ASCの2箇所を伏せる）" : "（太陽星座・ASC・10天体のハウス配置・主要アスペクトを伏せる）"));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "穴埋め箇所数", $"{maskedCount}箇所");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                // The name and date lines are printed only on the student copy.
                if (!isAnswerHalf)
                {
                    column.Item().PaddingTop(28).Text("氏名　＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿").FontSize(11);
                    column.Item().PaddingTop(10).Text("受講日　　　　年　　月　　日").FontSize(11);
                }

                column.Item().PaddingTop(30).Background(p.Washi).Border(1).BorderColor(p.Line)
                    .Padding(10)
                    .Text(isAnswerHalf
                        ? "この解答編は講師の採点用です。受講生にお渡しの際は、答え合わせの段階でご利用ください。"
                        : "各手順の「結論」の空欄（＿）を、根拠・導出のヒントを参考に埋めてください。空欄以外の内容は手がかりとしてそのまま使えます。")
                    .FontSize(9.6f).LineHeight(1.6f);

                // Usage note: material can be given to trainees, but reselling the
                // material itself is prohibited. Shown on both the worksheet and the answer half.
                column.Item().PaddingTop(16).Text(UsageNote)
                    .FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Called twice with the same steps, so both halves show identical rules and derivations and
    /// differ only in the conclusion line.
    /// </summary>
    private static void AddLecturerStepsPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request, bool reveal)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "計算の根拠　穴埋めワークシート",
                    (reveal ? "解答つき。" : "") + "手順ごとに、根拠（なぜ）・導出（実際の計算）を確認し、結論の空欄を埋めてください");

                foreach (var step in request.Steps)
                {
                    // For a masked step, the worksheet (reveal false) shows the underline and the
                    // answer half shows Result in Enji. An unmasked step shows Result in Ink in
                    // both halves.
                    var showBlank = step.IsMasked && !reveal;
                    // ShowEntire keeps a step's title, rule, derivation and conclusion together
                    // instead of splitting them across a page break.
                    column.Item().PaddingTop(12).ShowEntire().Column(block =>
                    {
                        block.Item().Text($"手順{step.No}．{step.Title}").FontSize(11.5f).SemiBold().FontColor(p.Navy);
                        block.Item().PaddingTop(3).Text($"根拠　{step.Rule}").FontSize(9.4f).LineHeight(1.55f).FontColor(p.SubInk);
                        block.Item().PaddingTop(3).Background(p.Washi).Padding(6).Text($"導出　{step.Derivation}").FontSize(9.2f).LineHeight(1.5f).FontColor(p.Ink);
                        block.Item().PaddingTop(3).Text($"結論　{(showBlank ? "　＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿　" : step.Result)}").FontSize(9.6f).SemiBold().FontColor(step.IsMasked && reveal ? p.Enji : p.Ink).LineHeight(1.55f);
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // FAQ page appears only in the answer half, between the filled-in steps and the quiz answers.
    private static void AddLecturerFaqPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request)
    {
        // Returning before container.Page means no empty FAQ page is added.
        if (request.Faq.Count == 0) return;
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "よくある「なぜ？」Q&A（参考資料）",
                    $"{request.Faq.Count}問　受講生からの質問対応にそのままご活用いただけます");

                foreach (var (question, answer) in request.Faq.Select(f => (f.Question, f.Answer)))
                {
                    column.Item().PaddingTop(10).ShowEntire().Column(block =>
                    {
                        block.Item().Text($"Q．{question}").FontSize(10.4f).SemiBold().FontColor(p.Navy);
                        block.Item().PaddingTop(3).Text($"A．{answer}").FontSize(9.4f).LineHeight(1.55f).FontColor(p.Ink);
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddLecturerQuizPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request, bool reveal)
    {
        // Skips both the worksheet quiz and the answer quiz when there are no questions.
        if (request.Quiz.Count == 0) return;
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, reveal ? "練習問題　解答" : "練習問題",
                    $"{request.Quiz.Count}問　4択形式");

                foreach (var q in request.Quiz)
                {
                    column.Item().PaddingTop(12).ShowEntire().Column(block =>
                    {
                        block.Item().Text($"問{q.No}．{q.Question}").FontSize(10.6f).SemiBold().FontColor(p.Navy);
                        foreach (var choice in q.Choices)
                        {
                            // Because correct depends on reveal, the worksheet gives every choice
                            // the same Ink colour and no marker. In the answer half, every choice
                            // with IsCorrect set is marked, even if there are several.
                            var correct = reveal && choice.IsCorrect;
                            block.Item().PaddingTop(2).PaddingLeft(10).Text($"{choice.Label}　{choice.Text}{(correct ? "　←正解" : "")}").FontSize(9.6f).FontColor(correct ? p.Enji : p.Ink);
                        }
                        // Explanations appear only in the answer half, under that question's
                        // choices.
                        if (reveal)
                        {
                            block.Item().PaddingTop(4).Text($"解説　{q.Explanation}").FontSize(8.8f).LineHeight(1.55f).FontColor(p.SubInk);
                        }
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Any value other than Male or Female gets the unknown-gender label.
    /// </summary>
    private static string GenderLabel(Gender gender)
        => gender switch { Gender.Male => "男性", Gender.Female => "女性", _ => "性別不明" };
}
