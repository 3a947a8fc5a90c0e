/*
 * Synastry and composite (SynastryCalculator, CompositeCalculator), harmonic charts
 * (HarmonicCalculator) and relocation, each through the engine's optional sections.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Tests.Core;

/// <summary>
/// Casts the J2000 Tokyo chart with optional request sections added through a `with` expression on
/// the request. Each section is then checked against a separate cast of the same data or against
/// the AngleMath helpers. A partner birth fills Synastry and Composite, a harmonic number fills
/// Harmonic, and a place fills Relocation. Each of these is read with `!` because the test itself
/// sets the request that fills it.
/// </summary>
public class ComparisonTests
{
    [Fact]
    public void Synastry_and_composite_compare_two_charts()
    {
        // The partner birth goes onto the request. The same partner data is cast on its own on the
        // next line, so its points can be compared one by one with the synastry's B side.
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: r => r with { PartnerBirth = Charts.Birth(2000, 4, 1, 12, 0) });
        var partner = Charts.Calculate(Charts.Birth(2000, 4, 1, 12, 0));
        var synastry = chart.Synastry!;

        // The partner's Sun at 11.7° Aries squares the Sun at 10.4° Capricorn.
        var suns = Assert.Single(synastry.Aspects, a => a.PointA == "A Sun" && a.PointB == "B Sun");
        Assert.Equal(AspectType.Square, suns.Aspect);
        Assert.Equal("摩擦", suns.Category);
        Assert.InRange(synastry.Aspects.Count, 1, 20);
        Assert.All(synastry.Aspects, a => Assert.Contains(a.Aspect, AspectDetector.MajorAspects));
        Assert.InRange(synastry.Summary.OverallScore, 0, 100);
        // The synastry's B points equal the partner's standalone cast, in the same order.
        Assert.Equal(partner.Points.Select(p => p.Longitude), synastry.PointsB.Select(p => p.Longitude));
        // Synastry aspects name points with an "A " or "B " prefix, while PointsBInHousesOfA uses
        // the bare key.
        var bSun = synastry.PointsBInHousesOfA.First(p => p.Key == "Sun");
        Assert.Equal(partner.Sun!.Longitude, bSun.Longitude);
        // House is 1-based, hence the minus one. A delta in [0, 180] from that cusp to the Sun
        // puts the partner's Sun forward of its house cusp.
        Assert.InRange(Charts.Delta(chart.Houses[bSun.House!.Value - 1].Longitude, bSun.Longitude), 0, 180);

        var composite = chart.Composite!;
        // The composite Sun is the midpoint of the two natal Suns, to nine decimals.
        Assert.Equal(AngleMath.Midpoint(chart.Sun!.Longitude, partner.Sun.Longitude), composite.Points.First(p => p.Key == "Sun").Longitude, 9);
        Assert.Equal(12, composite.Points.Count);
        // The composite keeps 12 points, but none of its aspects involve the Ascendant or the MC.
        Assert.DoesNotContain(composite.Aspects, a => a.PointA is "Asc" or "MC" || a.PointB is "Asc" or "MC");
    }

    [Fact]
    public void Harmonic_chart_multiplies_longitudes_and_clamps_the_number()
    {
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: r => r with { Harmonic = 5 });
        var harmonic = chart.Harmonic!;
        Assert.Equal(5, harmonic.Harmonic);
        // Ten of the twelve natal points carry over into the harmonic chart.
        Assert.Equal(10, harmonic.Points.Count);
        // Each harmonic point is the natal longitude times 5, wrapped into [0, 360). For example,
        // a Sun at 280.37° gives 1401.85°, which Normalize360 brings to 321.85°.
        Assert.All(harmonic.Points, p => Assert.Equal(AngleMath.Normalize360(chart.Point(p.Key)!.Longitude * 5), p.Longitude, 9));
        // The Sun-Saturn trine (exact) stays exact in the fifth harmonic: 5 × 120° = 600° ≡ 240°.
        Assert.Contains(harmonic.Aspects, a => a.PointA == "Sun" && a.PointB == "Saturn" && a.Orb < 0.1);
        // A request for harmonic 40 comes back as 32.
        Assert.Equal(32, Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: r => r with { Harmonic = 40 }).Harmonic!.Harmonic);
    }

    [Fact]
    public void Relocation_keeps_the_moment_and_moves_the_angles()
    {
        // At 12:00 UT on 1 January the Sun crosses the Greenwich meridian three minutes later
        // (equation of time), so relocated there it stands just past the MC in the 10th house.
        var chart = Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), with: r => r with { Relocation = new RelocationRequest(51.48, 0.0, "グリニッジ") });
        var relocation = chart.Relocation!;
        Assert.Equal(("グリニッジ", 51.48, 0.0), (relocation.LocationName, relocation.Latitude, relocation.Longitude));
        // The first ten points keep their natal longitudes because the moment is unchanged; only
        // the angles move.
        Assert.Equal(chart.Points.Take(10).Select(p => p.Longitude), relocation.Points.Take(10).Select(p => p.Longitude));
        var sun = relocation.Points.First(p => p.Key == "Sun");
        var mc = relocation.Points.First(p => p.Key == "MC");
        Assert.Equal(10, sun.House);
        // A delta from the MC to the Sun of 0.5° to 1.0° puts the Sun just forward of the MC,
        // which agrees with house 10.
        Assert.InRange(Charts.Delta(mc.Longitude, sun.Longitude), 0.5, 1.0);
        // The longitude moved from 139.69 E to 0, so the MC must differ from the natal one.
        Assert.NotEqual(chart.Midheaven!.Longitude, mc.Longitude);
        // Houses[9] is the tenth cusp and must equal the relocated MC.
        Assert.Equal(mc.Longitude, relocation.Houses[9].Longitude, 9);
    }
}
