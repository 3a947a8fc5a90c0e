/*
 * The natal chart job: WesternAstroCalculationEngine.Calculate from local birth data, checked
 * against published positions.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Tests.Core;

public class NatalChartTests
{
    [Fact]
    public void Chart_places_planets_angles_houses_and_aspects_where_ephemerides_do()
    {
        // 2000-01-01 21:00 in Tokyo is 12:00 UT, the J2000.0 epoch: apparent Sun 280.37°, Moon
        // 223.3°, Saturn 10°22' Taurus and retrograde (it turned direct on 12 January), so the Sun
        // trines Saturn almost exactly. Sidereal time 18h41m50s at Greenwich puts RAMC at 60.15°
        // in Tokyo, so the MC is 62.2°.
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0));
        Assert.Equal(new DateTimeOffset(2000, 1, 1, 12, 0, 0, TimeSpan.Zero), chart.UtcDateTime);
        Assert.Equal(2451545.0, chart.JulianDayUt, 6);
        Assert.Equal(12, chart.Points.Count);
        Assert.Equal(280.37, chart.Sun!.Longitude, 1);
        Assert.Equal(ZodiacSign.Capricorn, chart.Sun.Sign);
        Assert.InRange(chart.Sun.SpeedLongitude!.Value, 1.01, 1.03);
        Assert.InRange(chart.Moon!.Longitude, 222.3, 224.3);
        var saturn = chart.Point(Planet.Saturn)!;
        Assert.Equal(40.37, saturn.Longitude, 0.1);
        Assert.True(saturn.Retrograde);
        Assert.False(chart.Point(Planet.Jupiter)!.Retrograde);
        Assert.Equal(62.2, chart.Midheaven!.Longitude, 0.1);

        Assert.Equal(HouseSystem.Placidus, chart.HouseSystemUsed);
        Assert.Equal(12, chart.Houses.Count);
        Assert.Equal(chart.Ascendant!.Longitude, chart.Houses[0].Longitude, 9);
        Assert.Equal(chart.Midheaven.Longitude, chart.Houses[9].Longitude, 9);

        var trine = Assert.Single(chart.Aspects, a => a.PointA == "Sun" && a.PointB == "Saturn");
        Assert.Equal(AspectType.Trine, trine.Type);
        Assert.InRange(trine.Orb, 0, 0.1);
        Assert.All(chart.Aspects, a => Assert.True(a.IsMajor && a.Orb <= a.MaxOrb));

        // The total solar eclipse of 2024-04-08 (18:17 UT, 13:17 in Dallas) fell at 19°24' Aries
        // while Mercury was retrograde.
        var eclipse = Charts.Calculate(Charts.Birth(2024, 4, 8, 13, 17, "America/Chicago", 32.78, -96.80));
        Assert.Equal(19.40, eclipse.Sun!.Longitude, 0.05);
        Assert.InRange(Math.Abs(Charts.Delta(eclipse.Sun.Longitude, eclipse.Moon!.Longitude)), 0, 0.2);
        Assert.True(eclipse.Point(Planet.Mercury)!.Retrograde);
        Assert.False(eclipse.Sun.Retrograde);

        // 30 February does not exist.
        Assert.Throws<TimeConversionException>(() => Charts.Calculate(Charts.Birth(2023, 2, 30, 12, 0)));
    }
}
