/*
 * Deep readings for a major aspect between two of the ten planets, 45 pairs times five aspects.
 * Each body is composed from ReadingMaster (the planets' domains, the pair note and the aspect's
 * meaning) and the glossary's names. Keys are "first-second:aspect" in lower case, with the pair
 * in the order of Planets, so Find gives the same entry for either order of the two points.
 */
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Text.Library;

/// <summary>天体×天体のメジャーアスペクト別の深読み。</summary>
public static class AspectLibrary
{
    /// <summary>The ten planets in pair order; the other planet libraries take their keys from here.</summary>
    internal static readonly string[] Planets = Enum.GetNames<Planet>();

    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        (from i in Enumerable.Range(0, Planets.Length)
         from j in Enumerable.Range(i + 1, Planets.Length - i - 1)
         from type in AspectDetector.MajorAspects
         select Entry(Planets[i], Planets[j], type)).ToList();

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    /// <summary>
    /// Unknown keys rank last, so a pair outside the ten planets, a minor aspect or a point paired
    /// with itself finds nothing.
    /// </summary>
    public static PremiumReadingEntry? Find(string pointA, string pointB, AspectType type)
    {
        var (first, second) = Rank(pointA) <= Rank(pointB) ? (pointA, pointB) : (pointB, pointA);
        var key = $"{first}-{second}:{type}".ToLowerInvariant();
        return All.FirstOrDefault(e => e.Key == key);
    }

    private static int Rank(string key) =>
        Array.FindIndex(Planets, p => p.Equals(key, StringComparison.OrdinalIgnoreCase)) is var i and >= 0 ? i : 99;

    private static PremiumReadingEntry Entry(string a, string b, AspectType type)
    {
        var (ja, jb, aspect) = (WesternAstroGlossary.PointJa(a), WesternAstroGlossary.PointJa(b), WesternAstroGlossary.AspectJa(type));
        return new PremiumReadingEntry("アスペクト", $"{a}-{b}:{type}".ToLowerInvariant(), $"{ja}×{jb}の{aspect}の深読み",
            $"{ja}（{ReadingMaster.PointDomain(a)}）と{jb}（{ReadingMaster.PointDomain(b)}）が{aspect}を結んでいます。" +
            $"{ReadingMaster.AspectPairNote(a, b)}。{ReadingMaster.AspectMeaning(type)}。");
    }
}
