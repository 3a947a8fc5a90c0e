/*
 * Moon phases (MoonPhaseCalculator), sensitive points with Arabic parts and midpoints
 * (SensitivePointsCalculator), the additional points, and the small calculators in
 * ExtraCalculators (dignities, chart shape, astro calendar).
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Tests.Core;

public class PointTests
{
    [Fact]
    public void Moon_phase_follows_the_elongation()
    {
        // On 1 January 2000 the Moon was a waning crescent about a quarter lit; an hour after the
        // full moon of the total lunar eclipse (2022-11-08 11:02 UT) the elongation is just past 180°.
        var j2000 = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0)).MoonPhase!;
        Assert.Equal("下弦の月（手放し）", j2000.Phase);
        Assert.InRange(j2000.Illumination, 18, 28);
        var eclipse = Charts.Calculate(Charts.Birth(2022, 11, 8, 21, 0)).MoonPhase!;
        Assert.Equal("満月（成就）", eclipse.Phase);
        Assert.Equal(100, eclipse.Illumination);
        Assert.InRange(eclipse.Elongation, 180, 181);
    }

    [Fact]
    public void Sensitive_points_use_day_and_night_lots_midpoints_and_pictures()
    {
        // 21:00 in Tokyo is a night chart: Fortune = Asc + Sun - Moon. At noon it is a day chart.
        var night = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0));
        double Lon(NatalChart c, string key) => c.Point(key)!.Longitude;
        var fortune = night.Sensitive!.ArabicParts.First(p => p.Key == "Fortune");
        Assert.Equal(AngleMath.Normalize360(Lon(night, "Asc") + Lon(night, "Sun") - Lon(night, "Moon")), fortune.Longitude, 9);
        Assert.Equal(["Fortune", "Spirit", "Marriage", "Eros"], night.Sensitive.ArabicParts.Select(p => p.Key));
        var day = Charts.Calculate(Charts.Birth(2000, 1, 1, 12, 0));
        Assert.InRange(day.Sun!.House!.Value, 7, 12);
        Assert.Equal(AngleMath.Normalize360(Lon(day, "Asc") + Lon(day, "Moon") - Lon(day, "Sun")),
            day.Sensitive!.ArabicParts.First(p => p.Key == "Fortune").Longitude, 9);

        var sunMoon = night.Sensitive.KeyMidpoints.First(m => m.A == "Sun" && m.B == "Moon");
        Assert.Equal(251.85, sunMoon.Longitude, 0.05);
        Assert.Equal(ZodiacSign.Sagittarius, sunMoon.Sign);
        Assert.Equal(8, night.Sensitive.KeyMidpoints.Count);
        Assert.All(night.Sensitive.MidpointPictures, p => Assert.InRange(p.Orb, 0, 1));

        // The mean node was at 125.04° at J2000 (Meeus), the South Node opposite; the Vertex lies
        // in the western half of the chart.
        var extra = night.AdditionalPoints!.ToDictionary(p => p.Key);
        Assert.Equal(125.04, extra["NorthNode"].Longitude, 0.01);
        Assert.Equal(305.04, extra["SouthNode"].Longitude, 0.01);
        Assert.Equal(263.35, extra["Lilith"].Longitude, 0.01);
        Assert.InRange(extra["Vertex"].House!.Value, 4, 9);
    }

    [Fact]
    public void Dignities_shape_and_calendar_read_the_signs()
    {
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0));
        // The Moon in Scorpio is in its fall; the others at J2000 are peregrine.
        Assert.Equal(-4, chart.Dignities.First(d => d.Point == "Moon").Score);
        Assert.Equal("fall", chart.Dignities.First(d => d.Point == "Moon").Note);
        Assert.Equal(0, chart.Dignities.First(d => d.Point == "Sun").Score);
        Assert.Equal(10, chart.Dignities.Count);
        Assert.Equal(10, chart.Shape!.AbovePlanets + chart.Shape.BelowPlanets);
        // Nine planets within 160° and the tenth opposite them make a bucket.
        var bucket = new[] { 0, 20, 40, 60, 80, 100, 120, 140, 160, 260 }.Select((lon, i) => new AstroPoint(((Planet)i).ToString(), lon, (ZodiacSign)(lon / 30), lon % 30)).ToList();
        Assert.Equal("バケット（取手型）", ChartShapeCalculator.Calculate(bucket).Pattern);
        Assert.Equal(10, chart.Balance.Elements.Values.Sum());
        // Sun and Mercury in Capricorn, Saturn in Taurus.
        Assert.Equal(3, chart.Balance.Elements[Element.Earth]);

        // On the 15th of each month the Sun has just passed into the next sign: Capricorn in
        // January, Aquarius in February … Sagittarius in December.
        var calendar = AstroCalendarBuilder.BuildYear(new AstronomyEngineEphemeris(), 2000);
        Assert.Equal(12, calendar.Count);
        Assert.All(calendar, row => Assert.Equal((ZodiacSign)((row.Month + 8) % 12), row.Planets.First(p => p.Planet == Planet.Sun).Sign));
        Assert.All(calendar, row => Assert.Equal(10, row.Planets.Count));
        // Saturn turned direct on 12 January 2000 and retrograde again in mid-September.
        Assert.False(calendar[0].Planets.First(p => p.Planet == Planet.Saturn).Retrograde);
        Assert.True(calendar[9].Planets.First(p => p.Planet == Planet.Saturn).Retrograde);
    }
}
