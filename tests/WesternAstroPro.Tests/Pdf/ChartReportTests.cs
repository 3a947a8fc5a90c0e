/*
 * The PDF exports built from one chart or from the sky alone, as App.xaml.cs runs them: the
 * astronomical calendar, the auspicious days, the transit techo, the change report, the monthly
 * deep report, and the theme life map (with a partner's row) and theme detail over years,
 * including their failure result when the year table cannot fit a page.
 */
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Pdf;
using WesternAstroPro.Tests.Application;

namespace WesternAstroPro.Tests.Pdf;

/// <summary>
/// Exports each PDF built from a chart or from the sky alone, using a shared Readings fixture, and
/// reads the file back with PdfText. The tests check the message, file name and reported page
/// count. The expected counts for the auspicious days and the diff report are worked out with the
/// same finder and timeline builder, using the same ephemeris.
/// </summary>
public sealed class ChartReportTests : IDisposable
{
    private readonly Readings _app = new();
    private readonly NatalChart _chart;

    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh fixture folder and
    /// its own freshly computed sample chart.
    /// </summary>
    public ChartReportTests() => _chart = _app.UseCase.ComputeChart(Readings.Sample());

    public void Dispose() => _app.Dispose();

    [Fact]
    public void Astro_calendar_has_a_cover_twelve_months_and_a_closing_page()
    {
        var result = new AstroCalendarPdfExporter().Export(new AstroCalendarPdfRequest(2025, _app.Folder));

        Assert.Equal("天文暦（2025年）を作成しました。", result.Message);
        Assert.StartsWith("天文暦_2025年_", Path.GetFileName(result.OutputPath));
        // Fourteen pages: the cover, one page for each month, and the closing page.
        var text = PdfText.Read(_app.Folder, result.OutputPath, 14);
        Assert.Contains("2025年12月", text);
    }

    [Fact]
    public void Auspicious_days_cover_at_least_seven_days()
    {
        var from = new DateOnly(2025, 3, 1);
        var result = new TakujitsuReportPdfExporter().Export(new TakujitsuReportPdfRequest(from, 3, _app.Folder, "サンプル 太郎"));

        // The expected count comes from the finder over seven days starting 1 March. That window
        // ends on 7 March, which must therefore appear in the PDF.
        Assert.Equal(TakujitsuDayFinder.Find(new AstronomyEngineEphemeris(), from, 7).Count, result.CandidateCount);
        Assert.Equal($"目的別択日レポートを作成しました（候補日 {result.CandidateCount} 件）。", result.Message);
        var text = PdfText.Read(_app.Folder, result.OutputPath, result.PageCount);
        Assert.Contains("サンプル 太郎", text);
        Assert.Contains("2025年3月7日", text);
    }

    [Fact]
    public void Techo_and_monthly_deep_report_cover_the_year_for_the_chart()
    {
        var techo = new KaiunTechoPdfExporter().Export(new KaiunTechoPdfRequest("サンプル 太郎", 2025, _chart, _app.Folder));
        Assert.Equal("2025年の年間トランジット手帳を作成しました。", techo.Message);
        Assert.Contains("サンプル 太郎", PdfText.Read(_app.Folder, techo.OutputPath, techo.PageCount));

        var monthly = new MonthlyDeepReportPdfExporter().Export(new MonthlyDeepReportPdfRequest("サンプル 太郎", 2025, _chart, _app.Folder));
        Assert.Equal("2025年の月運深掘りレポートを作成しました。", monthly.Message);
        Assert.Contains("サンプル 太郎", PdfText.Read(_app.Folder, monthly.OutputPath, monthly.PageCount));
    }

    [Fact]
    public void Diff_report_lists_the_changes_since_the_last_reading_and_the_upcoming_ones()
    {
        var eph = new AstronomyEngineEphemeris();
        var (from, today) = (new DateOnly(2025, 1, 1), new DateOnly(2025, 4, 1));
        // Two windows meet at 1 April: 1 January to 1 April holds the changes already past, and 1
        // April to 1 October holds the coming ones. The message below counts both lists together.
        var past = WesternAstroChangeTimelineBuilder.Build(eph, _chart, from, today);
        var upcoming = WesternAstroChangeTimelineBuilder.Build(eph, _chart, today, today.AddMonths(6));

        var result = new DiffReportPdfExporter().Export(new DiffReportPdfRequest("サンプル 太郎", from, today, _chart, true, past, upcoming, _app.Folder));

        Assert.Equal($"差分レポートを作成しました（変わり目 {past.Count + upcoming.Count} 件）。", result.Message);
        var text = PdfText.Read(_app.Folder, result.OutputPath, result.PageCount);
        Assert.Contains("サンプル 太郎", text);
        // Indexing upcoming[0] assumes the six-month window finds at least one change. An empty
        // list would throw here rather than fail the assert.
        Assert.Contains(upcoming[0].Title, text);
    }

    [Fact]
    public void Life_map_and_theme_detail_score_the_years_and_report_a_table_that_cannot_fit()
    {
        var engine = new WesternAstroCalculationEngine();
        var years = Enumerable.Range(2025, 10).ToList();
        // The partner is the sample with birth year 1988, which gives a separate chart to pass as
        // the second compatibility chart.
        var partner = _app.UseCase.ComputeChart(Readings.Sample() with { Year = 1988 });
        var lifeMap = new LifeMapPdfExporter(engine).Export(new LifeMapPdfRequest("サンプル 太郎", _chart, years, _app.Folder,
            CompatibilityChartA: _chart, CompatibilityChartB: partner, CompatibilityNameB: "花子"));
        var text = PdfText.Read(_app.Folder, lifeMap.OutputPath, 2);
        Assert.Contains("サンプル 太郎", text);
        Assert.Contains("相性（花子様）", text);
        var detail = new ThemeDetailPdfExporter(engine).Export(new ThemeDetailPdfRequest("サンプル 太郎", _chart, ThemeKind.Moving, years, _app.Folder));
        // Range(2025, 10) covers 2025 to 2034, the span the message prints.
        Assert.Equal($"{ThemeScoreCalculator.DisplayName(ThemeKind.Moving)}（2025〜2034年）を作成しました。", detail.Message);
        Assert.Contains("方位までは判定しません", PdfText.Read(_app.Folder, detail.OutputPath, 2));

        // Two hundred years, 1900 to 2099, are more than the year table can fit on a page.
        var tooMany = Enumerable.Range(1900, 200).ToList();
        var failed = new ThemeDetailPdfExporter(engine).Export(new ThemeDetailPdfRequest("サンプル 太郎", _chart, ThemeKind.Health, tooMany, _app.Folder));
        // The failure comes back as a result, not an exception: an empty path, zero pages, and a
        // message naming the 200 periods.
        Assert.Equal(("", 0), (failed.OutputPath, failed.PageCount));
        Assert.Contains("対象期間が200点あり", failed.Message);
    }
}
