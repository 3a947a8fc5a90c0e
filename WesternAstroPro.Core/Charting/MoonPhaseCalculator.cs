/*
 * Names the lunar phase from the Sun–Moon elongation and returns the rounded angle and lit
 * percentage.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Charting;

public static class MoonPhaseCalculator
{
    public static MoonPhaseInfo Phase(double sunLongitude, double moonLongitude)
    {
        var elongation = AngleMath.Normalize360(moonLongitude - sunLongitude);
        // Gives the lit fraction from the elongation, e.g. 90° gives (1 − 0) / 2 = 50% and 180°
        // gives 100%.
        var illumination = (1 - Math.Cos(AngleMath.DegToRad(elongation))) / 2;
        return new MoonPhaseInfo(PhaseName(elongation), Math.Round(elongation, 1), Math.Round(illumination * 100, 0));
    }

    /// <summary>
    /// Uses eight equal 45° sectors counted from conjunction. Each upper bound is exclusive, so
    /// exactly 180° already reads as full.
    /// </summary>
    private static string PhaseName(double elongation) =>
        elongation switch
        {
            < 45 => "新月（始まり）",
            < 90 => "三日月（芽生え）",
            < 135 => "上弦の月（行動）",
            < 180 => "十三夜（充実へ）",
            < 225 => "満月（成就）",
            < 270 => "更待月（共有）",
            < 315 => "下弦の月（手放し）",
            _ => "暁の月（休息）"
        };
}
