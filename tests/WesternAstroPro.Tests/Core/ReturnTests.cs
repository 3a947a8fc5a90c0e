/*
 * Solar and lunar returns (SolarReturnSolver through the engine's ReturnChartsService requests) and
 * the life-cycle returns (LifeCycleReturnCalculator).
 */
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Tests.Core;

public class ReturnTests
{
    [Fact]
    public void Solar_and_lunar_returns_find_the_moment_the_luminary_is_back_at_its_natal_place()
    {
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: r => r with
        {
            SolarReturn = new SolarReturnRequest(2001),
            LunarReturn = new LunarReturnRequest(2000, 2, 51.48, 0.0, "Europe/London", "ロンドン"),
        });

        // One tropical year after J2000: 2000-12-31 17:49 UT, 02:49 on 1 January in Tokyo.
        var solar = chart.SolarReturn!;
        Assert.InRange(solar.ReturnUtc, new DateTimeOffset(2000, 12, 31, 17, 19, 0, TimeSpan.Zero), new DateTimeOffset(2000, 12, 31, 18, 19, 0, TimeSpan.Zero));
        Assert.Equal(TimeSpan.FromHours(9), solar.ReturnLocal.Offset);
        Assert.Equal("東京", solar.LocationName);
        Assert.Equal(chart.Sun!.Longitude, solar.Points.First(p => p.Key == "Sun").Longitude, 3);
        Assert.Equal(12, solar.Houses.Count);

        // Two sidereal months (2 × 27.32 days) after J2000 fall on 25 February 2000.
        var lunar = chart.LunarReturn!;
        Assert.Equal(new DateOnly(2000, 2, 25), DateOnly.FromDateTime(lunar.ReturnUtc.UtcDateTime));
        Assert.Equal(chart.Moon!.Longitude, lunar.Points.First(p => p.Key == "Moon").Longitude, 3);
        Assert.Equal(("ロンドン", TimeSpan.Zero), (lunar.LocationName, lunar.ReturnLocal.Offset));
        Assert.NotEqual(solar.Houses[0].Longitude, lunar.Houses[0].Longitude);

        // Before the 1582 reform the return still falls on the birthday as DateTime counts it.
        var early = Charts.Calculate(Charts.Birth(1550, 6, 15, 12, 0), with: r => r with { SolarReturn = new SolarReturnRequest(1560) });
        Assert.InRange(early.SolarReturn!.ReturnUtc, new DateTimeOffset(1560, 6, 14, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(1560, 6, 16, 0, 0, 0, TimeSpan.Zero));
    }

    [Fact]
    public void Life_cycle_returns_follow_the_planets_periods()
    {
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0));
        var events = LifeCycleReturnCalculator.Compute(chart.JulianDayUt, chart.Points.Concat(chart.AdditionalPoints!).ToList(), 45);

        // Jupiter returns every 11.86 years, the nodes every 18.6, Saturn after about 29.5 (in
        // 2029 for a 2000 birth), and Uranus opposes its place at about 42.
        Assert.Equal(new[] { 1, 2, 3 }, events.Where(e => e.TechniqueLabel == "木星リターン").Select(e => e.OccurrenceNumber));
        Assert.InRange(events.First(e => e.TechniqueLabel == "木星リターン").AgeYears, 11.5, 12.3);
        Assert.InRange(events.First(e => e.TechniqueLabel == "ドラゴンヘッド回帰").AgeYears, 18.5, 18.7);
        var saturn = Assert.Single(events, e => e.TechniqueLabel == "土星リターン");
        Assert.Equal(2029, saturn.Date.Year);
        Assert.InRange(events.Single(e => e.TechniqueLabel == "天王星オポジション").AgeYears, 40, 44);
        Assert.DoesNotContain(events, e => e.TechniqueLabel == "天王星リターン");
        Assert.Equal(events.OrderBy(e => e.AgeYears).Select(e => e.AgeYears), events.Select(e => e.AgeYears));
    }
}
