/*
 * Transits (TransitCalendarCalculator), secondary progressions (ProgressionCalculator) and solar
 * arc directions (SolarArcCalculator), for a chart cast at J2000.
 */
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Tests.Core;

/// <summary>
/// Casts the J2000 Tokyo chart and checks one dated technique per test against a known interval.
/// The transit calendar is checked against the tropical year, progressions against a day for a
/// year, and the solar arc against the progressed Sun. The solar-arc test also sets Progression, so
/// its arc can be compared with the progressed Sun's longitude.
/// </summary>
public class TransitAndDirectionTests
{
    [Fact]
    public void Transit_calendar_finds_the_Sun_returning_to_its_natal_place_a_tropical_year_later()
    {
        var natal = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0));
        // A tropical year (365.2422 days) after J2000 is 2000-12-31 17:49 UT, so the noon samples of
        // 31 December (0.25° short) and 1 January (0.77° past) are in the 1° orb.
        var calendar = TransitCalendarCalculator.Calculate(new AstronomyEngineEphemeris(), natal.Points,
            new DateOnly(2000, 12, 20), new DateOnly(2001, 1, 10), natal.Settings);
        var sun = Assert.Single(calendar.Events, e => e.TransitPoint == "Sun" && e.NatalPoint == "Sun");
        // Entry and exactness both fall on 31 December, the sample with the smaller orb. Leaving
        // falls on 1 January, the last sample still inside 1°.
        Assert.Equal((AspectType.Conjunction, new DateOnly(2000, 12, 31), new DateOnly(2000, 12, 31), new DateOnly(2001, 1, 1)),
            (sun.Aspect, sun.EnterDate, sun.ExactDate, sun.LeaveDate));
        // MinOrb is the smallest sampled orb, 0.25° at noon on 31 December, not the zero reached
        // later that day.
        Assert.Equal(0.25, sun.MinOrb, 2);
        Assert.Equal("焦点・活力", sun.Theme);
        // Jupiter was retrograde in late December 2000 as it crossed the natal MC.
        Assert.Contains(calendar.Events, e => e.TransitPoint == "Jupiter" && e.NatalPoint == "MC" && e.Retrograde);
        // Every event lies within 1° and is a major aspect.
        Assert.All(calendar.Events, e => Assert.True(e.MinOrb <= 1 && AspectDetector.MajorAspects.Contains(e.Aspect)));
        // Events come out sorted by exact date.
        Assert.Equal(calendar.Events.OrderBy(e => e.ExactDate).Select(e => e.ExactDate), calendar.Events.Select(e => e.ExactDate));
    }

    [Fact]
    public void Progression_takes_a_day_for_each_year()
    {
        // Thirty years on, the progressed Sun stands where the Sun was on 31 January 2000 (11° Aquarius).
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: r => r with { Progression = new ProgressionRequest(new DateOnly(2030, 1, 1)) });
        var progression = chart.Progression!;
        // From 1 January 2000 to 1 January 2030 is thirty years, to within 0.1.
        Assert.Equal(30.0, progression.AgeYears, 1);
        // Only seven points are progressed.
        Assert.Equal(7, progression.ProgressedPoints.Count);
        // Thirty days after birth stand for thirty years, so the Sun of 31 January is the
        // progressed Sun.
        var sunThen = Charts.Calculate(Charts.Birth(2000, 1, 31, 21, 0)).Sun!.Longitude;
        Assert.Equal(sunThen, progression.ProgressedPoints.First(p => p.Key == "Sun").Longitude, 2);
        Assert.Equal(311.0, sunThen, 0.5);
        Assert.Contains(progression.ProgressedToNatalAspects, a => a.PointA == "p.Sun" && a.PointB == "Saturn" && a.Type == AspectType.Square);
        // Progressed keys carry a "p." prefix, and their aspects to natal points are major and
        // within 1.5°.
        Assert.All(progression.ProgressedToNatalAspects, a => Assert.True(a.PointA.StartsWith("p.") && a.Orb <= 1.5 && a.IsMajor));
    }

    [Fact]
    public void Solar_arc_moves_every_point_by_the_progressed_Suns_arc()
    {
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: r => r with
        {
            Progression = new ProgressionRequest(new DateOnly(2030, 1, 1)),
            SolarArc = new SolarArcRequest(new DateOnly(2030, 1, 1)),
        });
        var arc = chart.SolarArc!;
        var progressedSun = chart.Progression!.ProgressedPoints.First(p => p.Key == "Sun").Longitude;
        // The arc is the signed distance from the natal Sun to the progressed Sun, roughly 30.6°
        // here (280.37° to about 311°).
        Assert.Equal(Charts.Delta(chart.Sun!.Longitude, progressedSun), arc.ArcDegrees, 2);
        Assert.Equal(12, arc.DirectedPoints.Count);
        // Directed keys carry the two-character "d." prefix, which [2..] strips to find the natal
        // point. Every directed point sits exactly one arc past that natal point.
        Assert.All(arc.DirectedPoints, d =>
            Assert.Equal(arc.ArcDegrees, Charts.Delta(chart.Point(d.Key[2..])!.Longitude, d.Longitude), 2));
        // Directed aspects are held to 1°, tighter than the 1.5° allowed for progressed aspects.
        Assert.All(arc.DirectedToNatalAspects, a => Assert.True(a.PointA.StartsWith("d.") && a.Orb <= 1.0));
        Assert.Contains(arc.DirectedToNatalAspects, a => a.PointA == "d.Sun" && a.PointB == "Saturn" && a.Type == AspectType.Square);
    }
}
