/*
 * Deep readings for the life cycles that LifeCycleReturnCalculator finds: the Jupiter, Saturn and
 * Uranus returns, the Uranus opposition and the return of the North Node. TechniqueKeyFor maps the
 * calculator's label to a cycle key; every occurrence of a cycle shares that key, so a lifetime
 * report shows each cycle's reading once, at its first occurrence. Find joins the cycle key with a
 * viewpoint ("general" is the only one) as "cycle:viewpoint". Each body is composed from
 * ReadingMaster (the point's domain, the aspect's meaning) and the glossary's names.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Text.Library;

/// <summary>人生周期（リターン・オポジション・ノード回帰）の深読み。</summary>
public static class TransitCycleLibrary
{
    /// <summary>
    /// Label as LifeCycleReturnCalculator emits it, cycle key, the cycling point, its aspect to the
    /// natal point and the point's domain. ReadingMaster has no domain for the node, so its text is
    /// the phrase SensitivePointLibrary uses for the North Node.
    /// </summary>
    private static readonly (string Label, string Key, string Point, AspectType Type, string Domain)[] Cycles =
    {
        ("木星リターン", "jupiter_return", "Jupiter", AspectType.Conjunction, ReadingMaster.PointDomain("Jupiter")),
        ("土星リターン", "saturn_return", "Saturn", AspectType.Conjunction, ReadingMaster.PointDomain("Saturn")),
        ("天王星オポジション", "uranus_opposition", "Uranus", AspectType.Opposition, ReadingMaster.PointDomain("Uranus")),
        ("天王星リターン", "uranus_return", "Uranus", AspectType.Conjunction, ReadingMaster.PointDomain("Uranus")),
        ("ドラゴンヘッド回帰", "node_return", "NorthNode", AspectType.Conjunction, "今世でこれから伸ばしていく成長の方向性"),
    };

    private static readonly IReadOnlyList<PremiumReadingEntry> All = Cycles.Select(c =>
    {
        var (point, aspect) = (WesternAstroGlossary.PointJa(c.Point), WesternAstroGlossary.AspectJa(c.Type));
        return new PremiumReadingEntry("人生周期", c.Key + ":general", c.Label + "の深読み",
            $"{c.Label}は、運行中の{point}が出生時の{point}と{aspect}を結ぶ時期です。{point}は{c.Domain}を表します。{ReadingMaster.AspectMeaning(c.Type)}。");
    }).ToList();

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    /// <summary>An unknown label gives null.</summary>
    public static string? TechniqueKeyFor(string techniqueLabel, int occurrenceNumber) =>
        Cycles.FirstOrDefault(c => c.Label == techniqueLabel).Key;

    public static PremiumReadingEntry? Find(string cycleKey, string viewpointKey)
    {
        var key = cycleKey + ":" + viewpointKey;
        return All.FirstOrDefault(e => e.Key == key);
    }
}
