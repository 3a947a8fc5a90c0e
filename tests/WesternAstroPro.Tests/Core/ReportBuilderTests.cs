/*
 * The dated readings built on a chart: forecast (ForecastCalculator), the auspicious-day finder
 * (TakujitsuDayFinder), the Kaiun techo and monthly deep report builders, the change timeline,
 * theme-year snapshots, the follow-up detector and the cockpit snapshot.
 */
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Tests.Core;

/// <summary>
/// Every test starts from the same J2000 Tokyo chart and hands the shared ephemeris to static
/// builders. The assertions either compare one builder with another, such as the Kaiun techo
/// against the monthly report, or pin known sky events to dates. Several results must already be in
/// date order. Several come back empty on a zero-length range, a zero count or an unknown time
/// zone.
/// </summary>
public class ReportBuilderTests
{
    /// <summary>
    /// This single instance is shared by every test and passed to each builder as its first
    /// argument.
    /// </summary>
    private static readonly AstronomyEngineEphemeris Ephemeris = new();

    /// <summary>
    /// Casts the fixed chart and lets a test add request sections such as Forecast or Progression.
    /// </summary>
    private static NatalChart J2000(Func<ChartCalculationRequest, ChartCalculationRequest>? with = null) =>
        Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: with);

    [Fact]
    public void Forecast_rates_each_month_and_keeps_the_tightest_hit()
    {
        // In mid-January 2000 Saturn (10° Taurus) trines the natal Sun (10° Capricorn) almost exactly.
        var forecast = J2000(r => r with { Forecast = new ForecastRequest(new DateOnly(2000, 1, 1), new DateOnly(2000, 6, 30), 3) }).Forecast!;
        // January to June gives six monthly rows. Entries holds three items, matching the third
        // ForecastRequest argument.
        Assert.Equal(6, forecast.MonthlySeries.Count);
        Assert.Equal(3, forecast.Entries.Count);
        // The first entry is the Saturn–Sun trine, with an orb under 0.2°.
        var january = forecast.Entries[0];
        Assert.Equal(("Saturn", "Sun", AspectType.Trine, "基盤・責任"), (january.TransitPoint, january.NatalPoint, january.Aspect, january.Theme));
        Assert.InRange(january.Orb, 0, 0.2);
        // The forecast also carries a transit calendar that ends on the request's end date.
        Assert.Equal(new DateOnly(2000, 6, 30), forecast.Calendar!.End);
        Assert.NotEmpty(forecast.Calendar.Events);
    }

    [Fact]
    public void Takujitsu_days_match_each_purposes_moon_phase()
    {
        // New moon 2024-04-08 18:21 UT: the noon samples before it still read as the dark moon
        // (rest), the ones after as the new moon (start).
        var days = TakujitsuDayFinder.Find(Ephemeris, new DateOnly(2024, 4, 7), 4);
        // Four days from 7 April give four noon samples. The purpose switches on the 9th, the
        // first noon sample after the new moon.
        Assert.Equal([TakujitsuPurposes.Rest, TakujitsuPurposes.Rest, TakujitsuPurposes.Start, TakujitsuPurposes.Start], days.Select(d => d.Purpose));
        Assert.Equal(new DateOnly(2024, 4, 9), days.First(d => d.Purpose == TakujitsuPurposes.Start).Date);
        // Each day's phase label is the one that PhaseLabelByPurpose maps to its purpose.
        Assert.All(days, d => Assert.Equal(TakujitsuPurposes.PhaseLabelByPurpose[d.Purpose], d.MoonPhaseLabel));
        Assert.Equal(ZodiacSign.Aries, days[0].MoonSign);
        // A count of zero gives an empty list.
        Assert.Empty(TakujitsuDayFinder.Find(Ephemeris, new DateOnly(2024, 4, 7), 0));
    }

    [Fact]
    public void Kaiun_techo_keeps_the_three_tightest_of_the_monthly_reports_transits()
    {
        var chart = J2000();
        var kaiun = KaiunTechoBuilder.BuildYear(Ephemeris, chart, 2001);
        var monthly = MonthlyDeepReportBuilder.BuildYear(Ephemeris, chart, 2001);
        Assert.Equal(Enumerable.Range(1, 12), kaiun.Select(r => r.Month));
        Assert.Equal(Enumerable.Range(1, 12), monthly.Select(r => r.Month));
        for (var i = 0; i < 12; i++)
        {
            var all = monthly[i].AllTransits;
            Assert.All(all, e => Assert.Equal((2001, i + 1), (e.ExactDate.Year, e.ExactDate.Month)));
            // Each Kaiun month holds the three smallest-MinOrb transits of the monthly report,
            // re-sorted by exact date. For example, from orbs 0.9, 0.1, 0.5 and 0.3 it keeps 0.1,
            // 0.3 and 0.5, in date order.
            Assert.Equal(all.OrderBy(e => e.MinOrb).Take(3).OrderBy(e => e.ExactDate), kaiun[i].MajorTransits);
            Assert.Equal(monthly[i].ProgressedMoonPhaseLabel, kaiun[i].ProgressedMoonPhaseLabel);
        }
        // The progressed Moon (a day a year) leaves Scorpio for Sagittarius in 2001.
        Assert.Equal(ZodiacSign.Scorpio, kaiun[0].ProgressedMoonSign);
        // Scorpio in January and Sagittarius in December place the ingress inside 2001.
        Assert.Equal(ZodiacSign.Sagittarius, monthly[11].ProgressedMoonSign);
    }

    [Fact]
    public void Change_timeline_reports_slow_transits_and_progressed_moon_changes_in_order()
    {
        var timeline = WesternAstroChangeTimelineBuilder.Build(Ephemeris, J2000(), new DateOnly(2001, 1, 1), new DateOnly(2001, 12, 31));
        // Exactly one progressed-Moon sign change falls in 2001, and the next assertion requires
        // it to be dated the 1st of a month.
        var sign = Assert.Single(timeline, e => e.Category == "進行月（サイン）");
        Assert.Equal("進行の月が射手座へ移動", sign.Title);
        Assert.Equal(1, sign.Date.Day);
        Assert.Contains(timeline, e => e.Category == "トランジット成立" && e.Title == "土星が火星へスクエア");
        // No titles start with the Sun (太陽) or Venus (金星).
        Assert.DoesNotContain(timeline, e => e.Title.StartsWith("太陽") || e.Title.StartsWith("金星"));
        // Events must already come out sorted by date.
        Assert.Equal(timeline.OrderBy(e => e.Date).Select(e => e.Date), timeline.Select(e => e.Date));
        // A range from 1 January to the same day gives no events.
        Assert.Empty(WesternAstroChangeTimelineBuilder.Build(Ephemeris, J2000(), new DateOnly(2001, 1, 1), new DateOnly(2001, 1, 1)));
    }

    [Fact]
    public void Theme_year_snapshots_place_the_transit_planets_on_each_birthday()
    {
        // Jupiter and Saturn met in Capricorn in 2020; in 2000 they were in Aries and Taurus.
        var snapshots = Charts.Engine.BuildThemeYearSnapshots(J2000(), [2020, 2000]);
        // Snapshots keep the order of the requested years, not a sorted one.
        Assert.Equal([2020, 2000], snapshots.Select(s => s.Year));
        // Indexes 0 and 1 are therefore Jupiter and Saturn in the sign checks below.
        Assert.Equal(["Jupiter", "Saturn", "Mars", "Venus"], snapshots[0].TransitPoints.Select(p => p.Key));
        Assert.Equal((ZodiacSign.Capricorn, ZodiacSign.Capricorn), (snapshots[0].TransitPoints[0].Sign, snapshots[0].TransitPoints[1].Sign));
        Assert.Equal((ZodiacSign.Aries, ZodiacSign.Taurus), (snapshots[1].TransitPoints[0].Sign, snapshots[1].TransitPoints[1].Sign));
        // A 29 February birthday is taken on 28 February in other years.
        var leap = Charts.Calculate(Charts.Birth(2000, 2, 29, 12, 0));
        // The leap-day birth still yields one snapshot for 2001, a year without 29 February.
        Assert.Equal(2001, Assert.Single(Charts.Engine.BuildThemeYearSnapshots(leap, [2001])).Year);
    }

    [Fact]
    public void Follow_up_detector_lists_the_windows_changes_and_the_birthday()
    {
        // Passes the J2000 birth in pieces (date, time, coordinates, zone) with a customer id and
        // name, starting on 1 December 2000 with a final argument of 1. Only the zone id varies
        // between calls.
        IReadOnlyList<WesternAstroFollowUpEvent> Detect(string timeZoneId) => WesternAstroFollowUpDetector.Detect(
            Ephemeris, Charts.Engine, "WESTERN_STANDARD", "標準", ChartSettings.Default, "C-1", "山田花子",
            new DateOnly(2000, 1, 1), new TimeOnly(21, 0), 35.69, 139.69, timeZoneId, "東京", new DateOnly(2000, 12, 1), 1);

        var events = Detect("Asia/Tokyo");
        var birthday = Assert.Single(events, e => e.Kind == WesternAstroFollowUpKinds.Birthday);
        // The first birthday after the start is 1 January 2001, titled as the first birthday.
        Assert.Equal((new DateOnly(2001, 1, 1), "1歳の誕生日"), (birthday.Date, birthday.Title));
        // Jupiter, retrograde, crosses the natal MC on 31 December 2000.
        Assert.Contains(events, e => e.Kind == "トランジット成立" && e.Title == "木星がMCへコンジャンクション" && e.Date == new DateOnly(2000, 12, 31));
        Assert.All(events, e => Assert.Equal(("C-1", "山田花子"), (e.CustomerId, e.CustomerName)));
        Assert.All(events, e => Assert.Contains(e.Kind, WesternAstroFollowUpKinds.All));
        // Events must already be in date order.
        Assert.Equal(events.OrderBy(e => e.Date).Select(e => e.Date), events.Select(e => e.Date));
        // A zone id that cannot be resolved yields an empty list rather than an exception.
        Assert.Empty(Detect("Nowhere/Unknown"));
    }

    [Fact]
    public void Cockpit_snapshot_summarises_signs_transit_and_progressed_moon()
    {
        var chart = J2000(r => r with
        {
            Forecast = new ForecastRequest(new DateOnly(2000, 12, 1), new DateOnly(2001, 1, 31)),
            Progression = new ProgressionRequest(new DateOnly(2001, 1, 1)),
        });
        var snapshot = WesternAstroCockpitSnapshotBuilder.Build(chart, new DateOnly(2000, 12, 31));
        Assert.Equal("太陽 山羊座・月 蠍座・ASC 乙女座", snapshot.PointsLine);
        // With Forecast and Progression set, the transit line opens with an active-transit prefix.
        Assert.StartsWith("成立中　", snapshot.TransitLine);
        // The progressed-Moon line opens with the progressed Moon in Scorpio.
        Assert.StartsWith("進行の月　蠍座・", snapshot.ProgressedMoonLine);
        var bare = WesternAstroCockpitSnapshotBuilder.Build(J2000(), new DateOnly(2000, 12, 31));
        // Without those sections, both lines carry the same not-calculated message.
        Assert.Equal(bare.TransitLine, bare.ProgressedMoonLine);
        Assert.StartsWith("運勢サイクルが未計算", bare.TransitLine);
    }
}
