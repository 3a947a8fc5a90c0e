/*
 * Derives lots and midpoint data from one chart's point list. Calculate builds a longitude lookup
 * by key and passes it to three independent builders, then packs their results into one
 * SensitivePoints. Lots and key midpoints read longitudes only through that lookup, so an absent
 * key drops just the entries that need it. Midpoint pictures scan the raw list instead. Every
 * derived longitude is wrapped into 0–360 before its sign and degree-in-sign are taken.
 */
namespace WesternAstroPro.Core.Charting;

using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

/// <summary>アラビアンパーツと中点の計算です。</summary>
public static class SensitivePointsCalculator
{
    private static readonly string[] Bodies =
        ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Asc", "MC"];

    /// <summary>
    /// Fixed pairs whose midpoint is reported whenever both points exist; the order here is the
    /// output order.
    /// </summary>
    private static readonly (string A, string B)[] KeyPairs =
    [
        ("Sun", "Moon"),
        ("Asc", "MC"),
        ("Mercury", "Venus"),
        ("Venus", "Mars"),
        ("Sun", "Venus"),
        ("Moon", "Venus"),
        ("Jupiter", "Saturn"),
        ("Sun", "Asc")
    ];

    /// <summary>
    /// Maximum orb, in degrees, for a third body to form a picture with a pair's midpoint or with
    /// its opposite point.
    /// </summary>
    private const double PictureOrb = 1.0;

    /// <summary>チャートから感度点を算出します。</summary>
    public static SensitivePoints Calculate(IReadOnlyList<AstroPoint> points)
    {
        // Returns null for a missing key instead of throwing; FirstOrDefault takes the first match
        // if a key repeats.
        double? Lon(string key) => points.FirstOrDefault(p => p.Key == key)?.Longitude;

        var arabic = BuildArabicParts(points, Lon);
        var keyMidpoints = BuildKeyMidpoints(Lon);
        var pictures = BuildMidpointPictures(points);
        return new SensitivePoints(arabic, keyMidpoints, pictures);
    }

    private static List<ArabicPart> BuildArabicParts(IReadOnlyList<AstroPoint> points, Func<string, double?> lon)
    {
        var parts = new List<ArabicPart>();
        var asc = lon("Asc");
        var sun = lon("Sun");
        var moon = lon("Moon");
        var venus = lon("Venus");
        // Without Asc, Sun and Moon no lot can be built, so the list comes back empty; Venus only
        // gates the last two lots.
        if (!asc.HasValue || !sun.HasValue || !moon.HasValue)
        {
            return parts;
        }

        var sunHouse = points.FirstOrDefault(p => p.Key == "Sun")?.House;
        // Houses 7 to 12 lie above the horizon; a Sun with no house counts as night.
        bool isDaytime = sunHouse is >= 7 and <= 12;

        double pob, psp;
        if (isDaytime)
        {
            // Example: Asc 100, Moon 50 and Sun 200 give 100+50-200 = -50, which normalizes to
            // 310.
            pob = AngleMath.Normalize360(asc.Value + moon.Value - sun.Value);
            parts.Add(MakePart("Fortune", "フォーチュン（幸運点）", pob, "ASC＋月－太陽（昼）"));
            psp = AngleMath.Normalize360(asc.Value + sun.Value - moon.Value);
            parts.Add(MakePart("Spirit", "スピリット（精神点）", psp, "ASC＋太陽－月（昼）"));
        }
        else
        {
            // At night Fortune and Spirit swap formulas, so each equals the other's daytime value.
            pob = AngleMath.Normalize360(asc.Value + sun.Value - moon.Value);
            parts.Add(MakePart("Fortune", "フォーチュン（幸運点）", pob, "ASC＋太陽－月（夜）"));
            psp = AngleMath.Normalize360(asc.Value + moon.Value - sun.Value);
            parts.Add(MakePart("Spirit", "スピリット（精神点）", psp, "ASC＋月－太陽（夜）"));
        }

        // Example for the marriage lot: Asc 100 and Venus 30 give 200+180-30 = 350.
        if (venus.HasValue)
        {
            // 結婚点=ASC+DSC-金星（DSC=ASC+180）
            var mar = AngleMath.Normalize360((2 * asc.Value) + 180.0 - venus.Value);
            parts.Add(MakePart("Marriage", "結婚点", mar, "ASC＋DSC－金星"));

            // エロス点=ASC+金星-太陽
            var eros = AngleMath.Normalize360(asc.Value + venus.Value - sun.Value);
            parts.Add(MakePart("Eros", "恋愛（エロス）点", eros, "ASC＋金星－太陽"));
        }

        return parts;
    }

    private static List<MidpointEntry> BuildKeyMidpoints(Func<string, double?> lon)
    {
        var result = new List<MidpointEntry>();
        foreach (var (a, b) in KeyPairs)
        {
            var la = lon(a);
            var lb = lon(b);
            if (!la.HasValue || !lb.HasValue)
            {
                continue;
            }

            var mid = AngleMath.Midpoint(la.Value, lb.Value);
            result.Add(new MidpointEntry(a, b, mid, AngleMath.SignOf(mid), AngleMath.DegreeInSign(mid)));
        }

        return result;
    }

    private static List<MidpointPicture> BuildMidpointPictures(IReadOnlyList<AstroPoint> points)
    {
        // Keeps the fixed Bodies order and drops any body the chart lacks.
        var bodies = Bodies.Select(k => points.FirstOrDefault(p => p.Key == k))
            .Where(p => p is not null).Select(p => p!).ToList();
        var raw = new List<MidpointPicture>();
        for (int i = 0; i < bodies.Count; i++)
        {
            // j starts after i, so each unordered pair is visited once; the third body is then
            // tested from every other present body.
            for (int j = i + 1; j < bodies.Count; j++)
            {
                var pair = bodies[i];
                var pair2 = bodies[j];
                var mid = AngleMath.Midpoint(pair.Longitude, pair2.Longitude);
                foreach (var third in bodies)
                {
                    if (third.Key == pair.Key || third.Key == pair2.Key)
                    {
                        continue;
                    }

                    var opp = AngleMath.AngularDistance(third.Longitude, mid);
                    var oppOpp = AngleMath.AngularDistance(third.Longitude, AngleMath.Normalize360(mid + 180.0));
                    // Takes whichever is closer, the midpoint or its opposite point, so a body
                    // 0.4° from either one counts at orb 0.4.
                    var orb = Math.Min(opp, oppOpp);
                    if (orb <= PictureOrb)
                    {
                        raw.Add(new MidpointPicture(third.Key, pair.Key, pair2.Key, Math.Round(orb, 2)));
                    }
                }
            }
        }

        // Orbs are rounded to two decimals before sorting, and only the 15 tightest pictures are
        // kept; OrderBy is stable, so ties keep their scan order.
        return raw.OrderBy(x => x.Orb).Take(15).ToList();
    }

    private static ArabicPart MakePart(string key, string nameJa, double lon, string formula) =>
        new(key, nameJa, lon, AngleMath.SignOf(lon), AngleMath.DegreeInSign(lon), formula);
}
