/*
 * Builds charts for the Core tests the way the program does: through the calculation engine that
 * the desktop app registers as IWesternAstroCalculationEngine.
 */
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Tests.Core;

internal static class Charts
{
    public static readonly IWesternAstroCalculationEngine Engine = new WesternAstroCalculationEngine();

    /// <summary>Tokyo (35.69 N, 139.69 E) unless another place is given.</summary>
    public static BirthData Birth(int year, int month, int day, int hour, int minute, string timeZoneId = "Asia/Tokyo",
        double latitude = 35.69, double longitude = 139.69) =>
        new("テスト", year, month, day, hour, minute, 0, true, "gregorian", "東京", latitude, longitude, timeZoneId);

    public static NatalChart Calculate(BirthData birth, ChartSettings? settings = null, Func<ChartCalculationRequest, ChartCalculationRequest>? with = null)
    {
        var request = new ChartCalculationRequest(birth, settings ?? ChartSettings.Default, "WESTERN_STANDARD", "標準");
        return Engine.Calculate(with is null ? request : with(request));
    }

    /// <summary>Shortest signed distance b - a in degrees, in [-180, 180).</summary>
    public static double Delta(double a, double b) => ((b - a) % 360 + 540) % 360 - 180;
}
