/*
 * Aspects and orbs in a chart for each aspect profile, with minor aspects on and off and with orb
 * overrides.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Tests.Core;

public class AspectTests
{
    private static IReadOnlyList<Aspect> Aspects(ChartSettings settings) =>
        Charts.Calculate(Charts.Birth(2000, 1, 1, 21, 0), settings).Aspects;

    private static bool Has(IReadOnlyList<Aspect> aspects, string a, string b, AspectType type) =>
        aspects.Any(x => x.PointA == a && x.PointB == b && x.Type == type);

    [Fact]
    public void Profiles_widen_or_narrow_the_orbs_and_minor_aspects_come_only_when_asked()
    {
        // At J2000 the Sun trines Saturn exactly and Mercury trines Jupiter 6.6° wide.
        var standard = Aspects(ChartSettings.Default);
        var strict = Aspects(ChartSettings.Default with { AspectProfile = AspectProfile.Strict });
        var classical = Aspects(ChartSettings.Default with { AspectProfile = AspectProfile.Classical });
        var wide = Aspects(ChartSettings.Default with { AspectProfile = AspectProfile.Wide });

        Assert.True(Has(standard, "Mercury", "Jupiter", AspectType.Trine));
        Assert.False(Has(strict, "Mercury", "Jupiter", AspectType.Trine));
        Assert.True(Has(strict, "Sun", "Saturn", AspectType.Trine));
        // The Sun and Mercury are 8.5° apart: beyond the standard conjunction orb, within the classical one.
        Assert.False(Has(standard, "Sun", "Mercury", AspectType.Conjunction));
        Assert.True(Has(classical, "Sun", "Mercury", AspectType.Conjunction));
        Assert.True(strict.Count < standard.Count && standard.Count < classical.Count && classical.Count <= wide.Count);
        Assert.Equal([5.25, 7, 8.75, 10.5], new[] { strict, standard, classical, wide }.Select(l => l.First(a => a.Type == AspectType.Trine).MaxOrb));
        Assert.All(wide, a => Assert.True(a.IsMajor && a.Orb <= a.MaxOrb && a.Strength is >= 0 and <= 100));
        Assert.Equal(standard.OrderBy(a => a.Orb).Select(a => a.Orb), standard.Select(a => a.Orb));

        // A custom profile keeps the standard orbs but takes each override.
        var custom = Aspects(ChartSettings.Default with
        {
            AspectProfile = AspectProfile.Custom,
            OrbOverrides = new Dictionary<AspectType, double> { [AspectType.Trine] = 0.5 },
        });
        Assert.False(Has(custom, "Mercury", "Jupiter", AspectType.Trine));
        Assert.True(Has(custom, "Sun", "Saturn", AspectType.Trine));
        Assert.Equal(standard.Count(a => a.Type != AspectType.Trine), custom.Count(a => a.Type != AspectType.Trine));

        // Mercury and Venus are 30.3° apart: a semi-sextile, reported only with minor aspects on.
        var minor = Aspects(ChartSettings.Default with { IncludeMinorAspects = true });
        var semi = Assert.Single(minor, a => a.PointA == "Mercury" && a.PointB == "Venus");
        Assert.Equal(AspectType.SemiSextile, semi.Type);
        Assert.False(semi.IsMajor);
        Assert.DoesNotContain(standard, a => !a.IsMajor);
        Assert.All(standard, a => Assert.Contains(minor, m => m.PointA == a.PointA && m.PointB == a.PointB && m.Type == a.Type));
    }
}
