/*
 * Shared arithmetic on ecliptic longitudes in degrees. It covers wrapping into one turn, shortest
 * separation, the short-arc midpoint, splitting a longitude into sign and degree, and converting
 * between degrees and radians. The longitude helpers normalize first, so negative or multi-turn
 * inputs are accepted.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Astronomy;

/// <summary>黄経（度）の角度計算の共通処理。</summary>
public static class AngleMath
{
    /// <summary>平均黄道傾斜角（度）。</summary>
    public const double Obliquity = 23.4392911;

    /// <summary>黄経を [0, 360) に正規化する。</summary>
    /// <remarks>360 のちょうどは数値誤差で発生しうるため境界は 0 に丸める。</remarks>
    public static double Normalize360(double value)
    {
        // C# % keeps the dividend's sign, so -30 % 360 is -30, which becomes 330 after adding 360.
        double normalized = value % 360.0;
        if (normalized < 0.0)
        {
            normalized += 360.0;
        }

        if (normalized == 360.0)
        {
            return 0.0;
        }

        return normalized;
    }

    /// <summary>黄経差を [0, 180] に正規化する。</summary>
    public static double AngularDistance(double a, double b)
    {
        double diff = Math.Abs(Normalize360(a) - Normalize360(b));
        // The smaller of the gap and its complement is the short way round: 350 and 10 differ by
        // 340, reported as 20.
        return Math.Min(diff, 360.0 - diff);
    }

    /// <summary>2黄経の中点（短い側の弧）。</summary>
    public static double Midpoint(double a, double b)
    {
        // delta is b's signed offset from a, folded into (-180, 180]. Halving it follows the short
        // arc, so a=350 and b=10 give delta 20 and a midpoint of 0.
        double delta = Normalize360(b - a);
        if (delta > 180.0)
        {
            delta -= 360.0;
        }

        return Normalize360(a + delta / 2.0);
    }

    /// <summary>黄経が属する黄道12星座。</summary>
    /// <remarks>0 は牡羊座0度（<see cref="ZodiacSign.Aries"/>）。星座はサイン境界 0/30/.../330 度で区切る。</remarks>
    public static ZodiacSign SignOf(double longitude)
    {
        // The normalized value keeps the index within 0–11; for example, 95 degrees gives index 3.
        int index = (int)(Normalize360(longitude) / 30.0);
        return (ZodiacSign)index;
    }

    /// <summary>サイン内度数 (0 &lt;= d &lt; 30)。<see cref="SignOf"/> と互いを補う。</summary>
    public static double DegreeInSign(double longitude)
    {
        return Normalize360(longitude) % 30.0;
    }

    public static double DegToRad(double deg) => deg * Math.PI / 180.0;

    public static double RadToDeg(double rad) => rad * 180.0 / Math.PI;
}
