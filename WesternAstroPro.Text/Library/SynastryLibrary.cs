/*
 * Builds a lookup key of the form first-second:tone from two point keys and returns the first
 * catalogue entry with exactly that key, or null if none matches. The aspect overload only maps
 * the aspect to a tone word and then hands off to the string overload.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Text.Library;

public static partial class SynastryLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    private static int Rank(string k) => k.ToLowerInvariant() switch
    {
        "sun" => 0,
        "moon" => 1,
        "venus" => 2,
        "mars" => 3,
        "saturn" => 4,
        _ => 99,
    };

    public static PremiumReadingEntry? Find(string pointKeyA, string pointKeyB, AspectType aspect)
    {
        var tone = aspect switch
        {
            AspectType.Conjunction => "fusion",
            AspectType.Sextile or AspectType.Trine => "harmony",
            AspectType.Square or AspectType.Opposition => "tension",
            _ => null,
        };
        return tone is null ? null : Find(pointKeyA, pointKeyB, tone);
    }

    public static PremiumReadingEntry? Find(string pointKeyA, string pointKeyB, string toneKey)
    {
        string p1, p2;
        // Ties keep the order the arguments were given in, so two unranked keys (both 99) stay as
        // passed. For Mars and Venus, Venus ranks 2 and Mars 3, so either argument order gives
        // venus-mars.
        if (Rank(pointKeyA) <= Rank(pointKeyB))
        {
            p1 = pointKeyA.ToLowerInvariant();
            p2 = pointKeyB.ToLowerInvariant();
        }
        else
        {
            p1 = pointKeyB.ToLowerInvariant();
            p2 = pointKeyA.ToLowerInvariant();
        }

        var key = $"{p1}-{p2}:{toneKey}";
        return All.FirstOrDefault(e => e.Key == key);
    }
}
