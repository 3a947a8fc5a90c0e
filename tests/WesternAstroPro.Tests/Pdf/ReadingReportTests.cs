/*
 * The reading report as App.xaml.cs exports and previews it: a chart and reading from
 * ExecuteReadingUseCase, its summary lines, and the exporter's PDF for two kinds; the trial mark;
 * the preview's PNG pages matching the PDF page for page; a request without a customer name.
 */
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Pdf;
using WesternAstroPro.Tests.Application;

namespace WesternAstroPro.Tests.Pdf;

public class ReadingReportTests
{
    private const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"200\"><circle cx=\"100\" cy=\"100\" r=\"90\" fill=\"none\" stroke=\"#1F2A44\"/></svg>";

    private static ReportExportRequest Request(Readings app, ReportExportKind kind, bool trial = false)
    {
        var reading = app.UseCase.Execute(Readings.Sample());
        var lines = reading.Chart.Points.Select(p => new ReadingLineDto("天体", WesternAstroGlossary.PointJa(p.Key), $"{WesternAstroGlossary.SignJa(p.Sign)} {p.DegreeText}", "")).ToList();
        return new ReportExportRequest("サンプル 太郎", "総合鑑定", reading.Chart.RulesetName, reading.ReadingText, lines, app.Folder, kind,
            new PractitionerProfile("星野 はるか", "星読みサロン", "断定ではありません。", "#1F2A44"), [Svg, Svg, Svg, Svg], IsTrial: trial);
    }

    [Fact]
    public async Task Standard_and_summary_reports_are_written_with_the_name_headings_and_chart_rows()
    {
        using var app = new Readings();
        var exporter = new WesternAstroPdfReportExporter();
        // Standard: cover, basic info, the chart on two pages, eight chapters (no day calendar without
        // its drawing) and the closing page; summary: cover, key rows, narrative, closing.
        foreach (var (kind, label, heading, pageCount) in new[] { (ReportExportKind.Standard, "標準版鑑定書", "天体の配置", 13), (ReportExportKind.SummaryOnly, "要約版鑑定書", "出生図の要点", 4) })
        {
            var request = Request(app, kind);
            var result = await exporter.ExportAsync(request);

            Assert.Equal(app.Folder, Path.GetDirectoryName(result.OutputPath));
            Assert.EndsWith($"_{label}.pdf", result.OutputPath);
            Assert.Equal($"{label}（PDF）を作成しました。", result.Message);
            Assert.Equal(new FileInfo(result.OutputPath).Length, result.BytesWritten);
            var pages = PdfText.Pages(result.OutputPath);
            Assert.Equal(pageCount, pages.Length);
            var all = string.Join("\n", pages);
            Assert.Contains("サンプル 太郎", pages[0]);
            Assert.Contains(heading, all);
            Assert.Contains(request.SummaryLines[0].Value, all);
            Assert.Contains("星読みサロン", pages[^1]);
            Assert.DoesNotContain("体験版", all);
        }
    }

    [Fact]
    public async Task Trial_report_is_marked_on_every_page_and_its_preview_gives_the_same_pages_as_png()
    {
        using var app = new Readings();
        var exporter = new WesternAstroPdfReportExporter();
        var request = Request(app, ReportExportKind.AnnualFortune, trial: true);

        var result = await exporter.ExportAsync(request);
        Assert.EndsWith("_年運レポート.pdf", result.OutputPath);
        var pages = PdfText.Pages(result.OutputPath);
        // The watermark (its full-width space reads back as a space) and the footer prefix.
        Assert.All(pages, page => Assert.Matches(@"体験版\s+SAMPLE[\s\S]*【体験版・SAMPLE】", page));

        // The preview needs no output folder and renders A4 at 150 DPI (595.28 pt → 1241 px wide).
        var images = await exporter.RenderPagesAsync(request with { OutputDirectory = "" });
        Assert.Equal(pages.Length, images.Count);
        Assert.All(images, png =>
        {
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
            Assert.Equal(1241, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        });

        await Assert.ThrowsAsync<ArgumentException>(() => exporter.ExportAsync(request with { CustomerName = " " }));
    }
}
