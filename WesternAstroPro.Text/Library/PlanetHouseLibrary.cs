/*
 * Deep readings for each of the ten planets in each of the twelve houses. Each body is composed
 * from ReadingMaster (the planet's domain, the house's theme and emphasis) and the glossary's
 * names. Keys are "planet:houseN" in lower case, e.g. "moon:house4".
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Text.Library;

/// <summary>天体×ハウスの深読み（10天体）。</summary>
public static class PlanetHouseLibrary
{
    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        (from planet in AspectLibrary.Planets
         from house in Enumerable.Range(1, 12)
         select Entry(planet, house)).ToList();

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    /// <summary>A house outside 1 to 12 finds nothing.</summary>
    public static PremiumReadingEntry? Find(string pointKey, int house)
    {
        var key = $"{pointKey.ToLowerInvariant()}:house{house}";
        return All.FirstOrDefault(e => e.Key == key);
    }

    private static PremiumReadingEntry Entry(string planet, int house)
    {
        var point = WesternAstroGlossary.PointJa(planet);
        return new PremiumReadingEntry("天体×ハウス", $"{planet.ToLowerInvariant()}:house{house}", $"{point}が第{house}ハウスにあるときの深読み",
            $"{point}が第{house}ハウス（{ReadingMaster.HouseTheme(house)}）にあるとき、{ReadingMaster.PointDomain(planet)}が、" +
            $"{ReadingMaster.HouseTheme(house)}の分野に向かいやすくなります。{ReadingMaster.HouseEmphasis(house)}。");
    }
}
