/*
 * Finds aspects between chart points. Each aspect type has an exact angle and, per aspect profile,
 * an orb: the modern standard orbs scaled down for Strict and up for Classical and Wide, with the
 * settings' orb overrides applied last. A separation matches the candidate aspect whose exact angle
 * is nearest among those within their orbs. Minor aspects are tested only when the settings include
 * them.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Charting;

/// <summary>アスペクト判定（正確な角度・流派別オーブ・強さ）。</summary>
public static class AspectDetector
{
    /// <summary>
    /// Exact angle of each aspect type in degrees; every candidate passed to MatchAspect must be a
    /// key here and in the orb table.
    /// </summary>
    public static IReadOnlyDictionary<AspectType, double> ExactAngles { get; } = new Dictionary<AspectType, double>
    {
        [AspectType.Conjunction] = 0, [AspectType.Sextile] = 60, [AspectType.Square] = 90,
        [AspectType.Trine] = 120, [AspectType.Opposition] = 180, [AspectType.SemiSextile] = 30,
        [AspectType.SemiSquare] = 45, [AspectType.Sesquiquadrate] = 135, [AspectType.Quincunx] = 150,
    };

    public static IReadOnlySet<AspectType> MajorAspects { get; } = new HashSet<AspectType>
    {
        AspectType.Conjunction, AspectType.Sextile, AspectType.Square, AspectType.Trine, AspectType.Opposition,
    };

    /// <summary>モダン標準のオーブ（度）。</summary>
    public static IReadOnlyDictionary<AspectType, double> DefaultOrbs() => new Dictionary<AspectType, double>
    {
        [AspectType.Conjunction] = 8, [AspectType.Sextile] = 6, [AspectType.Square] = 7,
        [AspectType.Trine] = 7, [AspectType.Opposition] = 8, [AspectType.SemiSextile] = 2,
        [AspectType.SemiSquare] = 2, [AspectType.Sesquiquadrate] = 2, [AspectType.Quincunx] = 3,
    };

    /// <summary>流派のオーブに個別指定（OrbOverrides）を上書きしたもの。</summary>
    public static IReadOnlyDictionary<AspectType, double> ResolveOrbs(ChartSettings settings)
    {
        // Profile multiplier on the standard orbs: a conjunction's 8 degrees becomes 6 under
        // Strict, 10 under Classical and 12 under Wide.
        double scale = settings.AspectProfile switch
        {
            AspectProfile.Strict => 0.75,
            AspectProfile.Classical => 1.25,
            AspectProfile.Wide => 1.5,
            _ => 1.0,
        };
        // A fresh copy of the scaled defaults, so writing the overrides below does not change the
        // tables returned by DefaultOrbs.
        var orbs = DefaultOrbs().ToDictionary(kv => kv.Key, kv => kv.Value * scale);
        // Overrides replace the scaled value unscaled: Classical with a conjunction override of 9
        // uses 9, not 11.25.
        foreach (var (type, orb) in settings.OrbOverrides ?? new Dictionary<AspectType, double>())
            orbs[type] = orb;
        return orbs;
    }

    /// <summary>離角に最も近い候補アスペクト（オーブ内）。なければ null。</summary>
    public static (AspectType type, double exact, double maxOrb)? MatchAspect(
        double separation, IEnumerable<AspectType> candidates, IReadOnlyDictionary<AspectType, double> orbs)
    {
        (AspectType type, double exact, double maxOrb)? best = null;
        foreach (var type in candidates)
        {
            var (exact, maxOrb) = (ExactAngles[type], orbs[type]);
            var orb = Math.Abs(separation - exact);
            // Keeps the candidate whose exact angle is nearest; on an equal distance the strict
            // comparison keeps the one met first.
            if (orb <= maxOrb && (best is null || orb < Math.Abs(separation - best.Value.exact)))
                best = (type, exact, maxOrb);
        }
        // With the standard orbs, a separation of 46 matches the semi-square (orb 1 of 2), while
        // 52 is 6 from 45 and 8 from 60 and matches nothing.
        return best;
    }

    /// <summary>全ての点の組についてアスペクトを求め、オーブの小さい順に返す。強さは 100（正確）〜0（オーブ限界）。</summary>
    public static IReadOnlyList<Aspect> Detect(IReadOnlyList<AstroPoint> points, ChartSettings settings)
    {
        var orbs = ResolveOrbs(settings);
        // Without minor aspects only the five major types are tested.
        var candidates = settings.IncludeMinorAspects ? ExactAngles.Keys : MajorAspects;
        var aspects = new List<Aspect>();
        for (int i = 0; i < points.Count; i++)
        {
            // Starting at i + 1 visits each unordered pair once and never pairs a point with
            // itself.
            for (int j = i + 1; j < points.Count; j++)
            {
                var separation = AngleMath.AngularDistance(points[i].Longitude, points[j].Longitude);
                if (MatchAspect(separation, candidates, orbs) is not { } match) continue;
                var (type, exact, maxOrb) = match;
                var orb = Math.Abs(separation - exact);
                // Strength falls linearly with the orb: an orb of 2 within a maximum of 8 gives
                // 75. A maximum of 0 matches only an exact angle, and it gets strength 0 rather
                // than a division by zero.
                var strength = maxOrb <= 0 ? 0 : Math.Round(100.0 * (1.0 - orb / maxOrb), 1);
                aspects.Add(new Aspect(points[i].Key, points[j].Key, type, exact, separation, orb, maxOrb, strength, MajorAspects.Contains(type)));
            }
        }
        // OrderBy is stable, so aspects with equal orbs keep the pair order of the loops.
        return aspects.OrderBy(a => a.Orb).ToList();
    }
}
