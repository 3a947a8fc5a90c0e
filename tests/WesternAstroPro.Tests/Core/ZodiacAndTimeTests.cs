/*
 * The sidereal zodiac (AyanamsaCalculator) and local birth time to UT (LocalTimeConverter with
 * TimeConversion), through the engine.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Tests.Core;

public class ZodiacAndTimeTests
{
    [Fact]
    public void Sidereal_charts_subtract_the_Lahiri_ayanamsa_from_every_point()
    {
        var tropical = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0));
        var sidereal = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), new ChartSettings(ZodiacType.Sidereal, "lahiri"));
        // Published Lahiri values for the start of 2000 are about 23°51'; the Sun moves back into Sagittarius.
        var ayanamsa = Charts.Delta(sidereal.Sun!.Longitude, tropical.Sun!.Longitude);
        Assert.Equal(23.85, ayanamsa, 0.02);
        Assert.Equal(ZodiacSign.Sagittarius, sidereal.Sun.Sign);
        Assert.All(sidereal.Points, p => Assert.Equal(ayanamsa, Charts.Delta(p.Longitude, tropical.Point(p.Key)!.Longitude), 6));
        Assert.All(sidereal.Houses, h => Assert.Equal(ayanamsa, Charts.Delta(h.Longitude, tropical.Houses[h.House - 1].Longitude), 6));
        Assert.Empty(sidereal.Warnings);

        // An unsupported ayanamsa falls back to Lahiri with a warning.
        var fagan = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), new ChartSettings(ZodiacType.Sidereal, "Fagan"));
        Assert.Equal(sidereal.Sun.Longitude, fagan.Sun!.Longitude, 9);
        Assert.Contains(fagan.Warnings, w => w.Contains("'fagan'"));
    }

    [Fact]
    public void Local_time_is_converted_with_daylight_saving_gaps_refused_and_folds_chosen()
    {
        // New York: clocks jumped from 02:00 to 03:00 on 2021-03-14 and fell back from 02:00 to
        // 01:00 on 2021-11-07, so 01:30 that morning happened at 05:30 and again at 06:30 UT.
        var summer = Charts.Calculate(Charts.Birth(2021, 7, 1, 12, 0, "America/New_York", 40.71, -74.01));
        Assert.Equal(new DateTimeOffset(2021, 7, 1, 16, 0, 0, TimeSpan.Zero), summer.UtcDateTime);
        Assert.Equal(TimeSpan.FromHours(-4), summer.LocalDateTime.Offset);

        var gap = Assert.Throws<TimeConversionException>(() => Charts.Calculate(Charts.Birth(2021, 3, 14, 2, 30, "America/New_York", 40.71, -74.01)));
        Assert.Contains("存在しない時刻", gap.Message);

        var ambiguous = Charts.Birth(2021, 11, 7, 1, 30, "America/New_York", 40.71, -74.01);
        Assert.Equal(new DateTimeOffset(2021, 11, 7, 5, 30, 0, TimeSpan.Zero), Charts.Calculate(ambiguous).UtcDateTime);
        Assert.Equal(new DateTimeOffset(2021, 11, 7, 6, 30, 0, TimeSpan.Zero), Charts.Calculate(ambiguous with { Fold = 1 }).UtcDateTime);

        Assert.Throws<TimeConversionException>(() => Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0, "Mars/Olympus")));
        Assert.Throws<ArgumentException>(() => Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0) with { TimeZoneId = null }));

        // An unknown birth time is charted at local noon, with a warning.
        var noon = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0) with { Hour = null, Minute = null, TimeKnown = false });
        Assert.Equal(new DateTimeOffset(2000, 1, 1, 3, 0, 0, TimeSpan.Zero), noon.UtcDateTime);
        Assert.Contains(noon.Warnings, w => w.Contains("出生時刻不明"));
    }
}
