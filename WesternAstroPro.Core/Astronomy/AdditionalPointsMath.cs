/*
 * Longitudes of the chart's additional points: the Moon's mean ascending node and mean apogee
 * (Black Moon Lilith) from Meeus' polynomials, and the Vertex, found as the ascendant of the
 * opposite meridian at the co-latitude.
 */
namespace WesternAstroPro.Core.Astronomy;

/// <summary>ノード・リリス・バーテックスの黄経（度、トロピカル）。</summary>
public static class AdditionalPointsMath
{
    /// <summary>平均ドラゴンヘッド（月の平均昇交点）。</summary>
    public static double MeanNorthNode(double jdUt)
    {
        double t = (jdUt - JulianDay.J2000Jd) / 36525.0;
        return AngleMath.Normalize360(125.0445479 - 1934.1362891 * t + 0.0020754 * t * t + t * t * t / 467441.0);
    }

    /// <summary>平均リリス（月の平均遠地点）。</summary>
    public static double MeanLilith(double jdUt)
    {
        double t = (jdUt - JulianDay.J2000Jd) / 36525.0;
        return AngleMath.Normalize360(83.3532465 + 4069.0137287 * t - 0.0103200 * t * t - t * t * t / 80053.0 + 180.0);
    }

    /// <summary>バーテックス：RAMC+180度・余緯度（南半球は負）で求めた上昇点。</summary>
    public static double Vertex(Func<double, double, double> ascendant, double ramc, double latitude)
    {
        double coLatitude = latitude >= 0 ? 90.0 - latitude : -90.0 - latitude;
        return ascendant(AngleMath.Normalize360(ramc + 180.0), coLatitude);
    }
}
