/*
 * The reading-text jobs: the professional reading for a computed chart and each theme, the premium
 * deep readings behind PremiumReadingLibrary.Enabled, the reading through ExecuteReadingUseCase
 * with the generator the desktop app registers, and the branch for an unknown birth time.
 */
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Tests.Core;
using WesternAstroPro.Text;
using WesternAstroPro.Text.Library;
using static WesternAstroPro.Core.Domain.WesternAstroGlossary;
using AppReadings = WesternAstroPro.Tests.Application.Readings;

namespace WesternAstroPro.Tests.Text;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which keeps the process-wide
/// PremiumReadingLibrary.Enabled flag from being switched under another Text test.
/// </summary>
[Collection("PremiumReadingLibrary")]
public sealed class ReadingJobTests
{
    /// <summary>
    /// These are the four premium section headings in the order the reading emits them. The
    /// unknown-birth-time test expects only the first two.
    /// </summary>
    private static readonly string[] DeepDives = ["天体×星座の深読み", "アスペクトの深読み", "天体×ハウスの深読み", "感受点・ノードの深読み"];

    [Fact]
    public void Reading_for_each_theme_has_the_sections_other_parts_look_for_and_the_charts_own_signs()
    {
        var chart = Readings.Chart();
        foreach (var theme in new[] { "総合", "恋愛", "結婚", "仕事", "転職", "健康", "金運" })
        {
            var text = Readings.Generate(chart, theme, premium: true);
            var headings = Readings.Sections(text).Select(s => s.Heading).ToList();

            // LiveCockpitViewModel filters on these heading words; the PDF drops the 深読み sections.
            foreach (var keyword in new[] { "総論", "太陽サイン", "月サイン", "ASC", "天体の配置", "ハウスの強調", "テーマ別の深掘り", "鑑定にあたって" })
                Assert.Single(headings, h => h.Contains(keyword));
            // Assert.Equal compares the sequences, so both the set of deep-reading sections and
            // their order are checked.
            Assert.Equal(DeepDives, headings.Where(h => h.Contains("深読み")));
            // The opening sentence must name the chart's own Sun, Moon and ascendant signs,
            // rendered through SignJa.
            Assert.Contains($"太陽が{SignJa(chart.Sun!.Sign)}、月が{SignJa(chart.Moon!.Sign)}、アセンダント（ASC）は{SignJa(chart.Ascendant!.Sign)}に位置", text);

            var themed = Readings.Section(text, "テーマ別の深掘り");
            Assert.Equal($"テーマ別の深掘り（{theme}）", headings.Single(h => h.StartsWith("テーマ別")));
            foreach (var point in ReadingMaster.ThemePoints(theme))
                Assert.Contains(themed, l => l.StartsWith($"・{ReadingMaster.PointForTheme(point, theme)}。"));
            // House lines read like "・第7ハウス…". The slice from index 2 up to 'ハ' takes the digits,
            // which gives 7 in that example. The numbers must match ThemeHouses in both count and
            // order.
            Assert.Equal(ReadingMaster.ThemeHouses(theme), themed.Where(l => l.StartsWith("・第")).Select(l => int.Parse(l[2..l.IndexOf('ハ')])));
        }
    }

    [Fact]
    public void Premium_deep_readings_appear_only_when_the_library_is_enabled()
    {
        var chart = Readings.Chart();
        var on = Readings.Generate(chart, "総合", premium: true);
        var off = Readings.Generate(chart, "総合", premium: false);

        Assert.DoesNotContain("深読み", off);
        // Dropping the premium sections from the enabled text must leave exactly the disabled
        // text, heading by heading and line by line, so the premium flag only adds sections.
        var kept = Readings.Sections(on).Where(s => !s.Heading.Contains("深読み")).ToList();
        Assert.Equal(Readings.Sections(off), kept, (a, b) => a.Heading == b.Heading && a.Lines.SequenceEqual(b.Lines));

        // The sign passage for each of the seven classical planets must appear in full in the
        // premium text.
        Assert.All(new[] { "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn" },
            k => Assert.Contains(PlanetSignLibrary.Find(k, chart.Point(k)!.Sign)!.Body, on));
        // Asc and MC are left out because they get no planet-house passage. Every other point must
        // carry a house, or the null-forgiving House!.Value throws.
        Assert.All(chart.Points.Where(p => p.Key is not ("Asc" or "MC")), p => Assert.Contains(PlanetHouseLibrary.Find(p.Key, p.House!.Value)!.Body, on));
        // Only major aspects are expected to have an aspect-library passage.
        Assert.All(chart.Aspects.Where(a => a.IsMajor), a => Assert.Contains(AspectLibrary.Find(a.PointA, a.PointB, a.Type)!.Body, on));
        Assert.All(chart.AdditionalPoints!, p => Assert.Contains(SensitivePointLibrary.FindByHouse(p.Key, p.House!.Value)!.Body, on));

        // The lifetime report (ShellViewModel.BuildLifetimeReportLines) looks each cycle Core finds up by its label.
        var cycles = LifeCycleReturnCalculator.Compute(chart.JulianDayUt, chart.Points.Concat(chart.AdditionalPoints!).ToList());
        // The natal chart must yield five distinct cycle techniques.
        Assert.Equal(5, cycles.Select(c => c.TechniqueLabel).Distinct().Count());
        // Each cycle's label and occurrence number must map to a library key whose "general" entry
        // title starts with that label.
        Assert.All(cycles, c => Assert.StartsWith(c.TechniqueLabel,
            TransitCycleLibrary.Find(TransitCycleLibrary.TechniqueKeyFor(c.TechniqueLabel, c.OccurrenceNumber)!, "general")!.Title));
    }

    [Fact]
    public void ExecuteReadingUseCase_returns_the_chart_with_its_reading_text()
    {
        using var app = new AppReadings();
        // App.xaml.cs registers ProfessionalReadingTextGenerator as IProfessionalReadingTextGenerator.
        var useCase = new ExecuteReadingUseCase(new WesternAstroCalculationEngine(), app.Catalog, new ProfessionalReadingTextGenerator());
        var request = AppReadings.Sample("WESTERN_SIDEREAL", "恋愛");
        // Both calls run inside WithPremium, so they see the library enabled and the flag is
        // restored afterwards.
        var (plain, cycles) = Readings.WithPremium(true, () => (useCase.Execute(request), useCase.ExecuteWithCycles(request)));

        foreach (var (chart, text) in new[] { plain, cycles })
        {
            Assert.StartsWith("【総論（恋愛）】", text);
            Assert.Contains($"サンプル 太郎様のネイタルチャートは、太陽が{SignJa(chart.Sun!.Sign)}、月が{SignJa(chart.Moon!.Sign)}、アセンダント（ASC）は{SignJa(chart.Ascendant!.Sign)}", text);
            // The WESTERN_SIDEREAL request must produce the sidereal, whole-sign premise sentence.
            Assert.Contains("採用している前提は、サイデリアル（恒星基準）・ホールサイン方式です。", text);
            Assert.Contains("【天体×星座の深読み】", text);
        }
        // Only the cycles call is checked for a forecast.
        Assert.NotNull(cycles.Chart.Forecast);
        // The cycles add to the chart, not to the natal reading.
        Assert.Equal(plain.ReadingText, cycles.ReadingText);
    }

    [Fact]
    public void Unknown_birth_time_keeps_houses_out_and_says_why()
    {
        // Hour and Minute are cleared and TimeKnown is false, so the chart is calculated without a
        // birth time.
        var chart = Charts.Calculate(Charts.Birth(1985, 6, 15, 0, 0) with { Hour = null, Minute = null, TimeKnown = false });
        var text = Readings.Generate(chart, "恋愛", premium: true);

        Assert.Contains(Readings.Section(text, "総論"), l => l.StartsWith("なお出生時刻が未確定のため、ASC・MC・ハウス配置"));
        Assert.StartsWith("ハウスは出生時刻から算出するため", Assert.Single(Readings.Section(text, "ハウスの強調")));
        // Only the planet-sign and aspect deep readings remain, because the house-based and
        // sensitive-point ones need houses.
        Assert.Equal(DeepDives[..2], Readings.Sections(text).Select(s => s.Heading).Where(h => h.Contains("深読み")));
        // The theme section keeps its point lines but drops every "・第" house line.
        Assert.DoesNotContain(Readings.Section(text, "テーマ別の深掘り"), l => l.StartsWith("・第"));
        // The closing section's last line must name the unknown birth time.
        Assert.Contains("出生時刻不明", Readings.Section(text, "鑑定にあたって").Last());
    }
}
