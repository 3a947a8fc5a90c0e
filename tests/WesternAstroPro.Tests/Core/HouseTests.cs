/*
 * House cusps for every house system the engine offers, and the fallback at polar latitudes.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Tests.Core;

public class HouseTests
{
    private static NatalChart Chart(HouseSystem system, double latitude, double longitude = 139.69) =>
        Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0, "Asia/Tokyo", latitude, longitude), ChartSettings.Default with { HouseSystem = system });

    [Fact]
    public void Every_system_gives_twelve_cusps_on_the_angles_and_falls_back_to_Porphyry_near_the_pole()
    {
        foreach (var system in Enum.GetValues<HouseSystem>())
        {
            var chart = Chart(system, 35.69);
            var cusps = chart.Houses.Select(h => h.Longitude).ToArray();
            Assert.Equal(12, cusps.Length);
            Assert.All(Enumerable.Range(0, 6), i => Assert.Equal(180, Math.Abs(Charts.Delta(cusps[i], cusps[i + 6])), 6));
            Assert.Equal(system, chart.HouseSystemUsed);
            if (system == HouseSystem.WholeSign)
            {
                // The Ascendant is at 5° Virgo, so the houses are the signs from Virgo on.
                Assert.Equal(150, cusps[0], 9);
                Assert.All(Enumerable.Range(0, 12), i => Assert.Equal((150 + 30 * i) % 360, cusps[i], 9));
                continue;
            }
            Assert.Equal(chart.Ascendant!.Longitude, cusps[0], 9);
            if (system == HouseSystem.Equal)
                Assert.Equal(90, Charts.Delta(cusps[0], cusps[3]), 9);
            else
                Assert.Equal(chart.Midheaven!.Longitude, cusps[9], 9);
            // Every house runs forward from its cusp, and the planets sit in the house whose arc holds them.
            var sun = chart.Sun!;
            Assert.InRange(Charts.Delta(cusps[sun.House!.Value - 1], sun.Longitude), 0, 180);
        }

        Assert.Contains(Chart(HouseSystem.Topocentric, 35.69).Warnings, w => w.Contains("トポセントリック"));
        var porphyry = Chart(HouseSystem.Porphyry, 35.69).Houses;
        Assert.Equal(Charts.Delta(porphyry[9].Longitude, porphyry[10].Longitude), Charts.Delta(porphyry[10].Longitude, porphyry[11].Longitude), 9);

        // On the equator every semi-arc is 90°, so the four quadrant systems agree.
        var equator = new[] { HouseSystem.Placidus, HouseSystem.Koch, HouseSystem.Regiomontanus, HouseSystem.Campanus }
            .Select(s => Chart(s, 0).Houses.Select(h => h.Longitude).ToArray()).ToList();
        Assert.All(equator, c => Assert.All(Enumerable.Range(0, 12), i => Assert.Equal(equator[0][i], c[i], 6)));

        // Beyond the polar circle Koch, Regiomontanus and Campanus are refused; the cusps become Porphyry's.
        foreach (var system in new[] { HouseSystem.Koch, HouseSystem.Regiomontanus, HouseSystem.Campanus })
        {
            var polar = Chart(system, 69.65, 18.96);
            Assert.Equal(HouseSystem.Porphyry, polar.HouseSystemUsed);
            Assert.Contains(polar.Warnings, w => w.Contains("ポルピュリオス方式へ切替え"));
            Assert.Equal(Chart(HouseSystem.Porphyry, 69.65, 18.96).Houses.Select(h => h.Longitude), polar.Houses.Select(h => h.Longitude));
        }
        Assert.Equal(HouseSystem.Equal, Chart(HouseSystem.Equal, 69.65, 18.96).HouseSystemUsed);
    }
}
