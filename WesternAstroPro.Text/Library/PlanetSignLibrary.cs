/*
 * Deep readings for the Sun through Saturn in each of the twelve signs. Each body is composed from
 * ReadingMaster (the planet's domain, the sign's keywords and advice) and the glossary's names,
 * element and modality. Keys are "planet:sign" in lower case, e.g. "venus:libra".
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Text.Library;

/// <summary>天体×星座の深読み（太陽〜土星）。</summary>
public static class PlanetSignLibrary
{
    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        (from planet in AspectLibrary.Planets.Take(7)
         from sign in Enum.GetValues<ZodiacSign>()
         select Entry(planet, sign)).ToList();

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string pointKey, ZodiacSign sign)
    {
        var key = $"{pointKey}:{sign}".ToLowerInvariant();
        return All.FirstOrDefault(e => e.Key == key);
    }

    private static PremiumReadingEntry Entry(string planet, ZodiacSign sign)
    {
        var (point, signJa) = (WesternAstroGlossary.PointJa(planet), WesternAstroGlossary.SignJa(sign));
        var nature = $"{WesternAstroGlossary.ElementJa(WesternAstroGlossary.ElementOf(sign))}の要素・{WesternAstroGlossary.ModalityJa(WesternAstroGlossary.ModalityOf(sign))}の質";
        return new PremiumReadingEntry("天体×星座", $"{planet}:{sign}".ToLowerInvariant(), $"{point}×{signJa}の深読み",
            $"{point}が{signJa}（{nature}）にあるとき、{ReadingMaster.PointDomain(planet)}に、{ReadingMaster.SignKeywords(sign)}が表れやすくなります。" +
            $"{ReadingMaster.SignAdvice(sign)}。");
    }
}
