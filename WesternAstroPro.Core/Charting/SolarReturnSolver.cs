/*
 * Solves for the Julian day on which the supplied Sun-longitude function returns the natal
 * longitude, using Newton steps from an approximate starting day.
 */
namespace WesternAstroPro.Core.Charting;

using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

/// <summary>ソーラーリターン（太陽回帰）時刻の数値探索です。</summary>
public static class SolarReturnSolver
{
    /// <summary>平均太陽速度（度/日）。太陽回帰の概算収束係数。</summary>
    private const double SunMeanSpeed = 0.9856076686;

    /// <summary>太陽がネイタル位置へ戻るユリウス日を数値探索します。</summary>
    public static double FindReturnJd(Func<double, double> sunLongitudeAt, double natalSunLongitude, double approxJd)
    {
        double jd = approxJd;

        for (int i = 0; i < 12; i++)
        {
            double diff = SignedDiff(sunLongitudeAt(jd), natalSunLongitude);
            if (Math.Abs(diff) < 1e-7)
            {
                break;
            }

            // Readings half a day on either side give a slope in degrees per day.
            var plus = sunLongitudeAt(jd + 0.5);
            var minus = sunLongitudeAt(jd - 0.5);
            var slope = SignedDiff(plus, minus);
            if (Math.Abs(slope) < 1e-6)
            {
                slope = SunMeanSpeed;
            }

            // Example: being 0.5° ahead at a slope of 0.9856 moves jd back about 0.507 days; after
            // 12 passes the last estimate is returned even if it has not converged.
            jd -= diff / slope;
        }

        return jd;
    }

    /// <summary>
    /// Maps a difference into (-180, 180] so steps take the short way across 0°/360°.
    /// </summary>
    private static double SignedDiff(double a, double b)
    {
        var d = AngleMath.Normalize360(a - b);
        if (d > 180.0)
        {
            d -= 360.0;
        }

        return d;
    }
}
