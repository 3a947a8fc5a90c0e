/*
 * Computes the sidereal offset in degrees and subtracts it from tropical longitudes. Resolve
 * returns zero for tropical charts and otherwise the Lahiri value, which is also used, with a
 * warning, for any unsupported name. Lahiri adds to its epoch value the change in the general
 * precession polynomial between the epoch and the requested Julian date.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Astronomy;

/// <summary>
/// ラーヒリ（チトラパクシャ）・アヤナームシャの計算。
/// 元期の値に、元期から観測日までの一般歳差（J2000 基準）の差分を加えて外挿する。
/// アヤナームシャは熱帯黄経から減じる。
/// </summary>
public static class AyanamsaCalculator
{
    /// <summary>元期JD。</summary>
    public const double LahiriEpochJd = 2_435_553.5;

    /// <summary>元期のアヤナームシャ値（度）。23°15′00.658″。</summary>
    public const double LahiriEpochValueDeg = 23.0 + 15.0 / 60.0 + 0.658 / 3600.0;

    // 一般歳差式（黄経方向の歳差、J2000 基準）・単位: 秒角・t はユリウス世紀。
    private const double PrecessionCoefficient1 = 5029.0966;
    private const double PrecessionCoefficient2 = 1.11113;
    private const double PrecessionCoefficient3 = -0.000006;

    /// <summary>ラーヒリ・アヤナームシャの値（度）を元期から外挿する。</summary>
    /// <remarks>
    /// 元期の値に、元期から観測日までの一般歳差を加える。
    /// </remarks>
    public static double Lahiri(double jdUt)
    {
        // Both dates become Julian centuries from J2000 and only the difference of the polynomial
        // is added, so at the epoch itself the result equals the epoch value.
        double centuriesEpoch = JulianCenturiesFromJ2000(LahiriEpochJd);
        double centuriesObservation = JulianCenturiesFromJ2000(jdUt);
        // The difference is in arcseconds and becomes degrees after dividing by 3600. The linear
        // term adds about 5029 arcseconds per century, roughly 50 per year.
        double precession = GeneralPrecessionArcsec(centuriesObservation) - GeneralPrecessionArcsec(centuriesEpoch);
        return LahiriEpochValueDeg + precession / 3600.0;
    }

    /// <summary>
    /// 計算設定からアヤナームシャ値（度）を求める。
    /// tropical は常に 0。sidereal は <see cref="ChartSettings.Ayanamsa"/> 指定値で計算する。
    /// 未対応の指定はラーヒリへフォールバックし、<paramref name="warnings"/> に理由を追加する。
    /// </summary>
    public static double Resolve(ChartSettings settings, double jdUt, List<string>? warnings = null)
    {
        if (settings.Zodiac != ZodiacType.Sidereal)
        {
            return 0.0;
        }

        // A blank name defaults to lahiri, and matching ignores case and surrounding spaces, so '
        // Lahiri ' and 'CHITRAPAKSHA' both take the normal path.
        string key = string.IsNullOrWhiteSpace(settings.Ayanamsa) ? "lahiri" : settings.Ayanamsa.Trim().ToLowerInvariant();
        if (key is not ("lahiri" or "chitrapaksha"))
        {
            // 未対応の指定はフォールバックの理由を残す（ラーヒリで置き換えた旨の警告を呼び出し側に返す）。
            return FallbackToLahiri(key, jdUt, warnings);
        }

        return Lahiri(jdUt);
    }

    /// <summary>熱帯黄経をアヤナームシャ分シフトして恒星黄経に変換する。</summary>
    public static double ShiftLongitude(double tropicalLongitude, double ayanamsaDeg)
    {
        return AngleMath.Normalize360(tropicalLongitude - ayanamsaDeg);
    }

    /// <summary>熱帯黄経の天体点をアヤナームシャ分シフトする。</summary>
    public static AstroPoint Shift(AstroPoint tropicalPoint, double ayanamsaDeg)
    {
        // A zero offset, which Resolve always gives for tropical settings, returns the point
        // unchanged.
        if (ayanamsaDeg == 0.0)
        {
            return tropicalPoint;
        }

        // Sign and degree-in-sign are recomputed from the shifted longitude so all three stay
        // consistent; every other field is carried over by the with expression.
        double shifted = ShiftLongitude(tropicalPoint.Longitude, ayanamsaDeg);
        return tropicalPoint with
        {
            Longitude = shifted,
            Sign = AngleMath.SignOf(shifted),
            DegreeInSign = AngleMath.DegreeInSign(shifted),
        };
    }

    private static double FallbackToLahiri(string key, double jdUt, List<string>? warnings)
    {
        // 未対応の指定はラーヒリへフォールバックし、理由を警告に残す。
        string message = $"未対応のアヤナームシャ指定 '{key}' のため、既定のラーヒリ・アヤナームシャで計算しました。";
        // A null list skips the warning, and an identical message is added only once even if
        // several calls use the same unsupported name.
        if (warnings is not null && !warnings.Contains(message))
        {
            warnings.Add(message);
        }

        return Lahiri(jdUt);
    }

    private static double JulianCenturiesFromJ2000(double jd)
    {
        // 36525 days make one Julian century.
        return (jd - JulianDay.J2000Jd) / 36525.0;
    }

    private static double GeneralPrecessionArcsec(double t)
    {
        return PrecessionCoefficient1 * t
             + PrecessionCoefficient2 * t * t
             + PrecessionCoefficient3 * t * t * t;
    }
}
