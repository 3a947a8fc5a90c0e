/*
 * The reading jobs through ExecuteReadingUseCase: one request under two rule sets, the full chart
 * with its optional sections, and the reading with and without the fortune cycles, plus the rule
 * set a request falls back to.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Tests.Application;

public class ReadingTests
{
    [Fact]
    public void One_request_under_two_rule_sets_gives_each_rule_sets_chart()
    {
        using var app = new Readings();
        var tropical = app.UseCase.ComputeChart(Readings.Sample());
        var sidereal = app.UseCase.ComputeChart(Readings.Sample() with { RuleSetId = "WESTERN_SIDEREAL" });

        Assert.Equal(("WESTERN_STANDARD", "標準（トロピカル・プラシダス）"), (tropical.RulesetId, tropical.RulesetName));
        Assert.Equal(new ChartSettings(), tropical.Settings);
        Assert.Equal(HouseSystem.Placidus, tropical.HouseSystemUsed);
        Assert.Equal(("WESTERN_SIDEREAL", "サイデリアル（恒星黄道）"), (sidereal.RulesetId, sidereal.RulesetName));
        Assert.Equal(new ChartSettings(ZodiacType.Sidereal, "lahiri", HouseSystem.WholeSign), sidereal.Settings);
        Assert.Equal(HouseSystem.WholeSign, sidereal.HouseSystemUsed);

        // The Lahiri ayanamsa in mid-1985 is about 23°39′: the Moon moves from Taurus back into
        // Aries, the ascendant from Virgo into Leo, and every planet shifts by the same amount.
        var ayanamsa = AyanamsaCalculator.Lahiri(tropical.JulianDayUt);
        Assert.InRange(ayanamsa, 23.60, 23.70);
        Assert.Equal((ZodiacSign.Taurus, ZodiacSign.Aries), (tropical.Moon!.Sign, sidereal.Moon!.Sign));
        Assert.Equal((ZodiacSign.Virgo, ZodiacSign.Leo), (tropical.Ascendant!.Sign, sidereal.Ascendant!.Sign));
        foreach (var planet in Enum.GetValues<Planet>())
        {
            var shift = AngleMath.Normalize360(tropical.Point(planet)!.Longitude - sidereal.Point(planet)!.Longitude);
            Assert.Equal(ayanamsa, shift, 6);
        }
    }

    [Fact]
    public void Full_chart_carries_synastry_returns_harmonic_and_relocation()
    {
        using var app = new Readings();
        var request = Readings.Sample("WESTERN_WHOLE_SIGN");
        var natal = app.UseCase.ComputeChart(request);
        var partner = (Readings.Sample() with { DisplayName = "サンプル 花子", Year = 1990, Month = 2, Day = 3, Hour = 6, Minute = 45 }).ToBirthData();

        var chart = app.UseCase.ComputeFullChart(request, partnerB: partner,
            solarReturn: new SolarReturnRequest(2024), lunarReturn: new LunarReturnRequest(2024, 3),
            harmonicNumber: 5, relocation: new RelocationRequest(43.06, 141.35, "札幌"));

        Assert.Equal("WESTERN_WHOLE_SIGN", chart.RulesetId);
        Assert.Equal(HouseSystem.WholeSign, chart.HouseSystemUsed);
        Assert.Equal(("サンプル 太郎", "サンプル 花子"), (chart.Synastry!.PersonA, chart.Synastry.PersonB));
        Assert.NotEmpty(chart.Synastry.Aspects);

        // The solar return is the moment in 2024 when the Sun comes back to its natal longitude,
        // the lunar return the moment in March 2024 when the Moon does.
        Assert.Equal(2024, chart.SolarReturn!.ReturnUtc.Year);
        Assert.Equal(0, Delta(natal.Sun!.Longitude, chart.SolarReturn.Points.Single(p => p.Key == "Sun").Longitude), 0.01);
        Assert.Equal((2024, 3), (chart.LunarReturn!.ReturnUtc.Year, chart.LunarReturn.ReturnUtc.Month));
        Assert.Equal(0, Delta(natal.Moon!.Longitude, chart.LunarReturn.Points.Single(p => p.Key == "Moon").Longitude), 0.05);

        Assert.Equal(5, chart.Harmonic!.Harmonic);
        Assert.Equal(AngleMath.Normalize360(natal.Sun.Longitude * 5), chart.Harmonic.Points.Single(p => p.Key == "Sun").Longitude, 6);

        // Relocation keeps the birth moment, so the planets stay and the angles move.
        var moved = chart.Relocation!;
        Assert.Equal(("札幌", 43.06, 141.35), (moved.LocationName, moved.Latitude, moved.Longitude));
        Assert.Equal(natal.Moon.Longitude, moved.Points.Single(p => p.Key == "Moon").Longitude, 9);
        Assert.NotEqual(natal.Ascendant!.Longitude, moved.Points.Single(p => p.Key == "Asc").Longitude, 1);

        // The plain chart computes none of the optional sections.
        Assert.Null(natal.Synastry ?? (object?)natal.SolarReturn ?? natal.LunarReturn ?? (object?)natal.Harmonic ?? natal.Relocation);
    }

    [Fact]
    public void Reading_text_comes_with_the_chart_and_cycles_only_when_asked()
    {
        using var app = new Readings();
        var plain = app.UseCase.Execute(Readings.Sample(ruleSetId: null, theme: "恋愛"));
        Assert.Equal("【恋愛】標準（トロピカル・プラシダス）", plain.ReadingText);
        Assert.Equal("WESTERN_STANDARD", plain.Chart.RulesetId);
        Assert.Null(plain.Chart.Forecast ?? (object?)plain.Chart.Progression ?? plain.Chart.SolarArc);

        var cycles = app.UseCase.ExecuteWithCycles(Readings.Sample("WESTERN_MINOR"));
        Assert.Equal("【総合鑑定】深掘り（マイナーアスペクト併用）", cycles.ReadingText);
        Assert.True(cycles.Chart.Settings.IncludeMinorAspects);
        var today = DateOnly.FromDateTime(DateTime.Now);
        Assert.InRange(cycles.Chart.Forecast!.Entries.Count, 1, 13);
        Assert.NotNull(cycles.Chart.Forecast.Calendar);
        Assert.Equal(today, cycles.Chart.Progression!.TargetDate);
        Assert.Equal(today, cycles.Chart.SolarArc!.TargetDate);

        // An id the catalog does not hold is refused with the ids it does hold.
        var refused = Assert.Throws<InvalidOperationException>(() => app.UseCase.ComputeChart(Readings.Sample("western_koch")));
        Assert.Contains("WESTERN_KOCH", refused.Message);
    }

    private static double Delta(double a, double b) => ((b - a) % 360 + 540) % 360 - 180;
}
