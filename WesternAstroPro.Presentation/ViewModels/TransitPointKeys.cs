/*
 * The chart point keys the transit guide pairs: the five outer transiting planets and the four
 * main natal points (Sun, Moon, Mars and the Ascendant), under the names TransitCompleteGuideBuilder
 * reads them by.
 */
namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>トランジット完全ガイドの運行星（外惑星）のポイントキー。</summary>
public static class TransitCatalog
{
    public const string Jupiter = "Jupiter";
    public const string Saturn = "Saturn";
    public const string Uranus = "Uranus";
    public const string Neptune = "Neptune";
    public const string Pluto = "Pluto";
}

/// <summary>トランジット完全ガイドのネイタル側の主要ポイントキー。</summary>
public static class NatalPointKeys
{
    public const string Sun = "Sun";
    public const string Moon = "Moon";
    public const string Mars = "Mars";
    public const string Ascendant = "Asc";
}
