/*
 * Turns a finished email reading draft into a PDF for one client. Export validates the inputs,
 * registers the bundled font and builds a context using the default report theme. It splits the
 * draft into headed sections and lays out greeting, sections, closing and disclaimer in one page
 * definition that flows onto as many pages as needed. It then writes the file and reads back its
 * page count and size.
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

public sealed class MailReadingPdfExporter : IMailReadingPdfExporter
{
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    private const string FontName = "WesternAstroMincho";
    private const bool IsPremiumBuild = true;

    public MailReadingPdfResult Export(MailReadingPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // A blank draft is rejected because the sections below are built only from DraftBody.
        if (string.IsNullOrWhiteSpace(request.DraftBody)) throw new ArgumentException("Draft body is required (先に「ドラフトを生成」してください).", nameof(request));

        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // The theme is always resolved from null here, so a request cannot choose a design theme.
        var ctx = new PdfReportContext(request.Profile ?? WesternAstroBranding.DefaultProfile, request.IsTrial, FontName, ReportDesignThemes.Resolve(null), "体験版　SAMPLE", "【体験版・SAMPLE】 ");

        // Split the draft into ordered (heading, body) sections, dropping empty bodies.
        var sections = PdfReportComponents.SplitReadingTextOrdered(request.DraftBody)
            .Where(s => !string.IsNullOrWhiteSpace(s.Body))
            .ToList();

        var document = Document.Create(container =>
        {
            // There is only one page definition; long readings continue onto further pages, which
            // is why the count is read from the file afterwards.
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    // Greeting, Closing and Disclaimer are not validated, so each is printed as
                    // given.
                    PdfReportComponents.AddHeading(column, ctx, "メール鑑定", $"{request.CustomerName} 様　テーマ：{request.CategoryLabel}　（目標 {request.TargetChars}字）");
                    column.Item().PaddingTop(10).Text(request.Greeting).FontSize(9.8f).LineHeight(1.5f);
                    foreach (var (heading, body) in sections)
                    {
                        column.Item().PaddingTop(9).Text($"【{heading}】").FontSize(10.5f).Bold().FontColor(ctx.Palette.Enji);
                        column.Item().PaddingTop(2).Text(body).FontSize(9.8f).LineHeight(1.52f).FontColor(ctx.Palette.Ink);
                    }
                    column.Item().PaddingTop(10).Text(request.Closing).FontSize(9.8f).LineHeight(1.5f);
                    column.Item().PaddingTop(8).Text(request.Disclaimer).FontSize(8.2f).LineHeight(1.45f).FontColor(ctx.Palette.SubInk);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        });

        var safeName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_メール鑑定_{request.CategoryLabel}.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, safeName);
        document.GeneratePdf(outputPath);
        int pageCount = PdfPageCounter.Count(outputPath);
        var fileSize = new FileInfo(outputPath).Length;
        // DraftBody.Length counts the raw draft's UTF-16 characters, including heading markup and
        // the sections dropped for blank bodies, not the printed text.
        return new MailReadingPdfResult(outputPath, fileSize, pageCount, request.DraftBody.Length, DateTimeOffset.Now,
            $"メール鑑定PDF（{request.CategoryLabel}・{pageCount}頁）を作成しました。");
    }
}
