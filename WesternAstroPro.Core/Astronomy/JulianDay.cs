/*
 * Converts between UTC instants and Julian day numbers in both directions. FromUtc folds the clock
 * time into a fractional day before applying the calendar formula. ToUtc recovers the date,
 * switching to the Julian-calendar branch below JD 2299161, and then adds back the day fraction as
 * a time of day.
 */
namespace WesternAstroPro.Core.Astronomy;

/// <summary>
/// ユリウス日（JD）との相互変換。
/// 規約: ユリウス日は UT 基準で表す。
/// 参照元期は J2000.0（JD=2451545.0、2000-01-01 12:00）。
/// </summary>
public static class JulianDay
{
    /// <summary>参照元期J2000.0の JD。</summary>
    public const double J2000Jd = 2_451_545.0;

    /// <summary>UTCの時刻を JD（UT）へ変換する。アルゴリズムは Meeus による。</summary>
    public static double FromUtc(DateTimeOffset utc)
    {
        DateTimeOffset t = utc.ToUniversalTime();
        int year = t.Year;
        int month = t.Month;
        double day = t.Day + t.Hour / 24.0 + t.Minute / 1440.0 + (t.Second + t.Millisecond / 1000.0) / 86400.0;

        // January and February count as months 13 and 14 of the previous year, so February 2024 is
        // handled as month 14 of 2023.
        if (month <= 2)
        {
            year -= 1;
            month += 12;
        }

        // b is the Gregorian century correction; for year 1999, a=19 and b = 2 - 19 + 4 = -13.
        int a = year / 100;
        int b = 2 - a + a / 4;

        // For 2000-01-01 12:00 UTC this gives 2452653 + 428 + 1.5 - 13 - 1524.5 = 2451545.0, the
        // J2000 epoch.
        double jd = (int)(365.25 * (year + 4716))
                  + (int)(30.6001 * (month + 1))
                  + day + b - 1524.5;
        return jd;
    }

    /// <summary>JD（UT）をUTCの時刻へ変換する。アルゴリズムは Meeus による。</summary>
    public static DateTimeOffset ToUtc(double jd)
    {
        // Adding 0.5 moves the day boundary from noon to midnight; z is the whole day count and f
        // that day's fraction.
        double z = Math.Floor(jd + 0.5);
        double f = jd + 0.5 - z;

        double a;
        if (z < 2299161.0)
        {
            a = z;
        }
        else
        {
            double alpha = Math.Floor((z - 1867216.25) / 36524.25);
            a = z + 1.0 + alpha - Math.Floor(alpha / 4.0);
        }

        double b = a + 1524.0;
        double c = Math.Floor((b - 122.1) / 365.25);
        double d = Math.Floor(365.25 * c);
        double e = Math.Floor((b - d) / 30.6001);

        double dayFraction = b - d - Math.Floor(30.6001 * e) + f;
        int dayOfMonth = (int)Math.Floor(dayFraction);
        double timeFraction = dayFraction - dayOfMonth;

        int month = (int)(e < 14.0 ? e - 1.0 : e - 13.0);
        int year = (int)(month > 2 ? c - 4716.0 : c - 4715.0);

        // The date is built at midnight and the fraction added as days, so f = 0.25 gives 06:00
        // UTC. Below JD 2299161 it is a Julian-calendar date, which JulianCalendar turns into
        // DateTime's own (proleptic Gregorian) day.
        System.Globalization.Calendar calendar = z < 2299161.0 ? new System.Globalization.JulianCalendar() : new System.Globalization.GregorianCalendar();
        var date = new DateTime(year, month, dayOfMonth, 0, 0, 0, 0, calendar, DateTimeKind.Utc);
        return new DateTimeOffset(date.AddDays(timeFraction));
    }
}
