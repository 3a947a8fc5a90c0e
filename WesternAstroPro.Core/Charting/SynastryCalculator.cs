/*
 * Compares two charts. Every listed point of A is tested against every listed point of B for one
 * aspect, using the orbs from the settings. The 20 tightest aspects are kept and scored, and each
 * side's points are placed in the other side's houses. A fixed-formula summary then turns
 * categories and conflict counts into Japanese scores and advice.
 */
namespace WesternAstroPro.Core.Charting;

using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

/// <summary>シナストリー（2人のチャート重ね）の計算です。</summary>
public static class SynastryCalculator
{
    private static readonly string[] PointKeys =
        ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Asc", "MC"];

    /// <summary>シナストリーを計算します。</summary>
    public static SynastryResult Calculate(string personA, string personB, IReadOnlyList<AstroPoint> pointsA, IReadOnlyList<AstroPoint> pointsB, IReadOnlyList<HouseCusp> housesA, IReadOnlyList<HouseCusp> housesB, ChartSettings settings)
    {
        var orbs = AspectDetector.ResolveOrbs(settings);
        // Minor aspects are tested only when the settings ask for them; otherwise only the major
        // set is used.
        var candidates = settings.IncludeMinorAspects ? AspectDetector.ExactAngles.Keys.ToArray() : AspectDetector.MajorAspects.ToArray();
        var aspects = new List<SynastryAspect>();

        foreach (var keyA in PointKeys)
        {
            var a = pointsA.FirstOrDefault(p => p.Key == keyA);
            if (a is null)
            {
                continue;
            }

            // Both directions are kept, so A Sun–B Moon and A Moon–B Sun are separate entries.
            foreach (var keyB in PointKeys)
            {
                var b = pointsB.FirstOrDefault(p => p.Key == keyB);
                if (b is null)
                {
                    continue;
                }

                var sep = AngleMath.AngularDistance(a.Longitude, b.Longitude);
                var match = AspectDetector.MatchAspect(sep, candidates, orbs);
                if (match is null)
                {
                    continue;
                }

                var (type, exact, maxOrb) = match.Value;
                var orb = Math.Abs(sep - exact);
                // Strength falls linearly with orb: 2° of an 8° allowance gives 0.75, stored as
                // 75.0, and a zero allowance scores 0.
                var score = maxOrb <= 0 ? 0 : Math.Max(0, 1 - (orb / maxOrb));
                aspects.Add(new SynastryAspect(
                    $"A {keyA}",
                    $"B {keyB}",
                    type,
                    orb,
                    Category(keyA, keyB, type),
                    Math.Round(score * 100, 1),
                    Note(keyA, keyB, type)));
            }
        }

        // Ties on orb are broken by the labels, so the cut to 20 is repeatable.
        var orderedAspects = aspects.OrderBy(x => x.Orb).ThenBy(x => x.PointA).ThenBy(x => x.PointB).Take(20).ToList();
        var cuspsA = housesA.Select(h => h.Longitude).ToList();
        var cuspsB = housesB.Select(h => h.Longitude).ToList();
        // B's points are placed in A's houses, and A's points in B's houses.
        var pointsBInHousesOfA = OverlayHouses(pointsB, cuspsA);
        var pointsAInHousesOfB = OverlayHouses(pointsA, cuspsB);
        var summary = Summarize(orderedAspects);

        return new SynastryResult(personA, personB, pointsB, orderedAspects, summary, pointsBInHousesOfA, pointsAInHousesOfB);
    }

    private static List<AstroPoint> OverlayHouses(IReadOnlyList<AstroPoint> points, IReadOnlyList<double> cusps)
    {
        // Without exactly 12 cusps the houses are cleared rather than guessed.
        if (cusps.Count != 12)
        {
            return points.Select(p => p with { House = null }).ToList();
        }

        return points.Select(p => p with { House = HouseCalculator.HouseOf(p.Longitude, cusps) }).ToList();
    }

    private static string Category(string a, string b, AspectType aspect)
    {
        // The checks run in priority order, so Moon–Venus is 感情 and a Mercury square is 会話, not
        // 摩擦.
        if (a is "Moon" || b is "Moon")
        {
            return "感情";
        }

        if (a is "Mercury" || b is "Mercury")
        {
            return "会話";
        }

        if (a is "Venus" || b is "Venus")
        {
            return "愛情";
        }

        if (aspect is AspectType.Opposition or AspectType.Square)
        {
            return "摩擦";
        }

        return "価値観";
    }

    private static string Note(string a, string b, AspectType aspect)
        => aspect switch
        {
            AspectType.Opposition or AspectType.Square => $"{WesternAstroGlossary.PointJa(a)}-{WesternAstroGlossary.PointJa(b)}: 違いは歩調合わせが鍵",
            AspectType.Trine or AspectType.Sextile => $"{WesternAstroGlossary.PointJa(a)}-{WesternAstroGlossary.PointJa(b)}: 支え合いやすい交流",
            _ => $"{WesternAstroGlossary.PointJa(a)}-{WesternAstroGlossary.PointJa(b)}: 強い相互作用"
        };

    private static SynastrySummary Summarize(IReadOnlyList<SynastryAspect> aspects)
    {
        if (aspects.Count == 0)
        {
            // With no aspects, every score is a neutral 50.
            return new SynastrySummary(50, 50, 50, 50, "主要アスペクトが検出されませんでした");
        }

        var avg = aspects.Average(x => x.Strength / 100.0);
        var conflictCount = aspects.Count(x => x.Aspect is AspectType.Opposition or AspectType.Square);
        // Example: ten aspects averaging 0.6 with three conflicts give 50+24-6 = 68, which is then
        // clamped to 0–100.
        var overall = (int)Math.Round(50 + (avg * 40) - (conflictCount * 2.0));
        var categories = aspects.Select(x => x.Category).ToHashSet();
        // The other scores are fixed values, chosen only by which categories appear among the kept
        // aspects.
        var talk = categories.Contains("会話") ? 70 : 55;
        var love = categories.Contains("感情") ? 72 : 55;
        var friction = categories.Contains("摩擦") ? 58 : 68;
        var text = conflictCount > 0 ? "歩調と境界を意識" : "前提の共有を明確に";

        return new SynastrySummary(Math.Clamp(overall, 0, 100), talk, love, friction, text);
    }
}
