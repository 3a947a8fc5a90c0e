/*
 * Rates each theme for each year by checking that year's transit positions against the natal house
 * tied to the theme: both the house cusp and the natal points placed in that house. Compute walks
 * the themes, then the years in order, and passes each pair to BuildScore. BuildScore keeps the
 * tightest cusp hit and the tightest in-house point hit, found through ClosestHitAcrossTransits
 * and ClosestMajorAspect. ComputeCompatibilityOverlap runs Compute for the relationship theme on
 * two charts and merges the results year by year. BuildProfile describes a theme's house without
 * transits. Shared state lives only in static read-only fields.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Operations;

/// <summary>
/// テーマ別の流れ密度を、出生図と各年の運行天体位置（TransitPoints）から
/// テーマのハウスへのアスペクトの当たりを数えて算出する。
/// </summary>
public static class ThemeScoreCalculator
{
    /// <summary>0〜3流れ密度の共通値域（normal / rising / strong / adjust）。</summary>
    public const int LevelNormal = 0;

    public const int LevelRising = 1;
    public const int LevelStrong = 2;
    /// <summary>
    /// LevelAdjust is numerically the highest value, but it is not a stronger form of LevelStrong.
    /// BuildScore sets it apart from the count-based levels 0 to 2, so code that compares levels
    /// must handle 3 first, as BuildOverlapScore does.
    /// </summary>
    public const int LevelAdjust = 3;

    public const string DisclaimerText = "流れの目安であり、出来事を断定するものではありません。";

    public const string HealthDisclaimerText = "体調を整えたい年・生活で気をつけたい傾向の目安です。病名・体の部位・発症時期を示すものではありません。";

    public const string RelationshipDisclaimerText = "関係が動きやすい年の目安です。婚期・出産の時期を断定するものではありません。";

    public const string MovingDisclaimerText = "住まい・移動の動きが出やすい時期の目安です。西洋占星術では方位までは判定しません（方位が出せるのは九星気学です）。";

    /// <summary>「動きなし」を示す行記号。</summary>
    public const string NoMovementRowMark = "※";

    /// <summary>「動きなし」の行に添える注記。</summary>
    public const string NoMovementRowFootnote = "※ 印のテーマは、この期間に大きな動きが見られません。";

    /// <summary>
    /// 期間内の全年を平常運（全行 <see cref="LevelNormal"/>）と判定する。空リストは false を返す。
    /// </summary>
    public static bool IsAllNormal(IReadOnlyList<ThemeYearScore> scores)
        => scores.Count > 0 && scores.All(s => s.Level == LevelNormal);

    /// <summary>「全体的に平常運」の文面。</summary>
    public static string NoMovementNoticeText(string themeLabel)
        => $"この期間、{themeLabel}に大きな動きは見られません。";

    /// <summary>テーマの表示名。</summary>
    public static string DisplayName(ThemeKind theme) => DisplayNames[theme];

    /// <summary>テーマが見るハウス番号（総合1/金運2/健康6/恋愛7/仕事10/住まい4）。</summary>
    public static int HouseFor(ThemeKind theme) => ThemeHouses[theme];

    /// <summary>出生図とスナップショットから各テーマの年間スコアを算出する（テーマごとに年の昇順）。</summary>
    public static IReadOnlyList<ThemeYearScore> Compute(
        NatalChart chart,
        IReadOnlyList<ThemeYearSnapshot> snapshots,
        IReadOnlyList<ThemeKind>? themes = null)
    {
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(snapshots);

        // A null themes argument falls back to AllThemes, which makes Overall, Wealth, Health,
        // Relationship, Career, Moving the default output order.
        themes ??= AllThemes;
        // Sorting here gives each theme's rows in ascending years whatever the input order;
        // duplicate years are kept and each produces its own row.
        var orderedSnapshots = snapshots.OrderBy(s => s.Year).ToList();
        // One orb table is fetched per call and shared by every theme and year.
        var orbs = AspectDetector.DefaultOrbs();

        var result = new List<ThemeYearScore>(themes.Count * orderedSnapshots.Count);
        foreach (var theme in themes)
        {
            // The indexer throws KeyNotFoundException for a theme missing from ThemeHouses.
            var houseNumber = ThemeHouses[theme];
            // The cusp and the in-house points depend only on the theme, so they are looked up
            // once outside the year loop. A chart without that house gives a null cusp, and the
            // cusp check is then skipped.
            var cusp = chart.Houses.FirstOrDefault(h => h.House == houseNumber);
            var pointsInHouse = chart.Points.Where(p => p.House == houseNumber).ToList();

            foreach (var snapshot in orderedSnapshots)
            {
                result.Add(BuildScore(theme, houseNumber, cusp, pointsInHouse, snapshot, orbs));
            }
        }

        return result;
    }

    private static ThemeYearScore BuildScore(
        ThemeKind theme,
        int houseNumber,
        HouseCusp? cusp,
        IReadOnlyList<AstroPoint> pointsInHouse,
        ThemeYearSnapshot snapshot,
        IReadOnlyDictionary<AspectType, double> orbs)
    {
        var houseLabel = $"第{houseNumber}ハウス";

        // ① カスプへの当たり（ハウスのカスプへ運行が当たる）
        var cuspHit = cusp is null ? null : ClosestHitAcrossTransits(snapshot.TransitPoints, "cusp", houseLabel + "のカスプ", cusp.Longitude, orbs);
        // ② 内在する感受天体への当たり（ハウスに在室する天体へ運行が当たる）
        var planetHit = ClosestHitAmongPoints(snapshot.TransitPoints, pointsInHouse, houseLabel, orbs);

        // Candidates holds at most two hits, one for the cusp and one for all in-house points
        // together.
        var candidates = new List<CandidateHit>();
        if (cuspHit is not null)
        {
            candidates.Add(cuspHit);
        }
        if (planetHit is not null)
        {
            candidates.Add(planetHit);
        }

        // 硬いアスペクトが 1 件でも当たれば「整えたい時期」(adjust) にする。
        var hardHits = candidates.Where(h => HardAspects.Contains(h.Aspect)).ToList();
        // A hard aspect overrides the count: a square on the cusp gives LevelAdjust even if the
        // planet hit is a trine, and the evidence and reason then list only the hard hits. Only
        // the tightest hit per target group survives, so a wider square is not counted when a
        // tighter soft aspect hits the same group.
        if (hardHits.Count > 0)
        {
            // Evidence entries use raw keys and aspect names as TransitKey:Aspect:TargetKey joined
            // by semicolons, while the reason uses the glossary's Japanese names and the orb to
            // one decimal.
            var evidence = string.Join(";", hardHits.Select(h => $"{h.TransitKey}:{h.Aspect}:{h.TargetKey}"));
            var reason = string.Join("、", hardHits.Select(h => $"運行{WesternAstroGlossary.PointJa(h.TransitKey)}が{h.TargetLabel}へ{WesternAstroGlossary.AspectJa(h.Aspect)}（オーブ{h.Orb:F1}度）")) + "。整えたい時期です。";
            return new ThemeYearScore(theme, snapshot.Year, LevelAdjust, evidence, reason);
        }

        // Without a hard aspect the level is the hit count. For example, a trine to the cusp plus
        // a sextile to a house planet gives 2, LevelStrong; a single hit gives LevelRising.
        var level = candidates.Count;
        // "NONE" marks a year with no hit at all.
        var evidenceText = candidates.Count == 0 ? "NONE" : string.Join(";", candidates.Select(h => $"{h.TransitKey}:{h.Aspect}:{h.TargetKey}"));
        var reasonText = candidates.Count == 0
            ? "この年は目立ったアスペクトの重なりが見られず、平常運です。"
            : string.Join("、", candidates.Select(h => $"運行{WesternAstroGlossary.PointJa(h.TransitKey)}が{h.TargetLabel}へ{WesternAstroGlossary.AspectJa(h.Aspect)}（オーブ{h.Orb:F1}度）")) + "。";
        return new ThemeYearScore(theme, snapshot.Year, level, evidenceText, reasonText);
    }

    /// <summary>全運行天体の中で、ターゲット経度への最も近いオーブ内アスペクト候補（なければ null）を返す。</summary>
    private static CandidateHit? ClosestHitAcrossTransits(
        IReadOnlyList<AstroPoint> transitPoints,
        string targetKey,
        string targetLabel,
        double targetLongitude,
        IReadOnlyDictionary<AspectType, double> orbs)
    {
        CandidateHit? best = null;
        foreach (var transit in transitPoints)
        {
            var hit = ClosestMajorAspect(transit.Longitude, targetLongitude, orbs);
            if (hit is null)
            {
                continue;
            }

            // The strict comparison keeps the earlier transit when two rounded orbs are equal.
            if (best is null || hit.Value.orb < best.Orb)
            {
                best = new CandidateHit(transit.Key, targetKey, targetLabel, hit.Value.aspect, hit.Value.orb);
            }
        }

        return best;
    }

    /// <summary>感受天体のリストに対して ClosestHitAcrossTransits を適用し、最もオーブの小さい候補を返す。</summary>
    private static CandidateHit? ClosestHitAmongPoints(
        IReadOnlyList<AstroPoint> transitPoints,
        IReadOnlyList<AstroPoint> pointsInHouse,
        string houseLabel,
        IReadOnlyDictionary<AspectType, double> orbs)
    {
        CandidateHit? best = null;
        foreach (var point in pointsInHouse)
        {
            // Each natal point becomes its own target, labelled with the house and the point's
            // Japanese name, and its key becomes TargetKey in the evidence.
            var hit = ClosestHitAcrossTransits(transitPoints, point.Key, houseLabel + "の" + WesternAstroGlossary.PointJa(point.Key), point.Longitude, orbs);
            // Only the single tightest hit across all in-house points is kept; with no points in
            // the house the result is null.
            if (hit is not null && (best is null || hit.Orb < best.Orb))
            {
                best = hit;
            }
        }

        return best;
    }

    /// <summary>2経度間の角距離に対し、主要アスペクトで最も近い一致を返す。なければ null。</summary>
    private static (AspectType aspect, double orb)? ClosestMajorAspect(double transitLongitude, double targetLongitude, IReadOnlyDictionary<AspectType, double> orbs)
    {
        // MatchAspect decides whether this separation falls within the orb of any major aspect.
        var distance = AngleMath.AngularDistance(transitLongitude, targetLongitude);
        var match = AspectDetector.MatchAspect(distance, AspectDetector.MajorAspects, orbs);
        // The orb is how far the distance sits from the aspect's exact angle, rounded to two
        // decimals. For example, a distance of 93.456 matched to an exact angle of 90 gives 3.46,
        // and all later comparisons use this rounded value.
        return match is null ? null : (match.Value.type, Math.Round(Math.Abs(distance - match.Value.exact), 2));
    }

    /// <summary>
    /// 恋愛テーマ固定の相性オーバーレイ。
    /// A／B それぞれ独立して <see cref="Compute"/> を Theme=Relationship 固定で実行し、年単位で結合する。
    /// 対象年は両者のスナップショットに共通して存在する年のみ。
    /// 証跡は BOTH_ADJUST（双方が整えたい時期）／ONE_ADJUST（一方が整えたい時期）／それ以外は両者の理由コードのみ。
    /// </summary>
    public static IReadOnlyList<ThemeYearScore> ComputeCompatibilityOverlap(
        NatalChart chartA,
        IReadOnlyList<ThemeYearSnapshot> snapshotsA,
        string labelA,
        NatalChart chartB,
        IReadOnlyList<ThemeYearSnapshot> snapshotsB,
        string labelB)
    {
        ArgumentNullException.ThrowIfNull(chartA);
        ArgumentNullException.ThrowIfNull(snapshotsA);
        ArgumentNullException.ThrowIfNull(chartB);
        ArgumentNullException.ThrowIfNull(snapshotsB);
        ArgumentNullException.ThrowIfNull(labelA);
        ArgumentNullException.ThrowIfNull(labelB);

        // ToDictionary throws ArgumentException if either snapshot list repeats a year, because
        // Compute emits one row per snapshot.
        var scoreA = Compute(chartA, snapshotsA, new[] { ThemeKind.Relationship })
            .ToDictionary(s => s.Year);
        var scoreB = Compute(chartB, snapshotsB, new[] { ThemeKind.Relationship })
            .ToDictionary(s => s.Year);

        // Years come from snapshotsA and are kept only if B has them too, then sorted, so a year
        // present on one side only produces no row.
        var sharedYears = snapshotsA.Select(s => s.Year)
            .Where(scoreB.ContainsKey)
            .OrderBy(y => y)
            .ToList();

        var result = new List<ThemeYearScore>(sharedYears.Count);
        foreach (var year in sharedYears)
        {
            result.Add(BuildOverlapScore(year, scoreA[year], scoreB[year], labelA, labelB));
        }

        return result;
    }

    private static ThemeYearScore BuildOverlapScore(int year, ThemeYearScore a, ThemeYearScore b, string labelA, string labelB)
    {
        bool aAdjust = a.Level == ThemeScoreCalculator.LevelAdjust;
        bool bAdjust = b.Level == ThemeScoreCalculator.LevelAdjust;

        // The merged year stays LevelAdjust only when both sides are LevelAdjust.
        if (aAdjust && bAdjust)
        {
            var evidence = $"BOTH_ADJUST;A:{a.ReasonCode};B:{b.ReasonCode}";
            var reason = $"{labelA}様・{labelB}様の双方が整えたい時期に重なります（{labelA}様: {a.ReasonText} / {labelB}様: {b.ReasonText}）";
            return new ThemeYearScore(ThemeKind.Relationship, year, ThemeScoreCalculator.LevelAdjust, evidence, reason);
        }

        // 整えたい側は -1 として合算し、0〜2 の段階にまとめる。
        var levelA = aAdjust ? -1 : a.Level;
        // Counting an adjust side as -1 maps totals this way: adjust with normal gives -1 and
        // shows LevelRising, adjust with rising gives 0 and LevelNormal, and adjust with strong
        // gives 1 and LevelRising. Without an adjust side, 0 is LevelNormal, 1 is LevelRising and
        // 2 or more is LevelStrong. The total never drops below -1 because the both-adjust case
        // has already returned.
        var levelB = bAdjust ? -1 : b.Level;
        var total = levelA + levelB;
        var level = total switch
        {
            -1 => LevelRising,
            0 => LevelNormal,
            1 => LevelRising,
            _ => LevelStrong,
        };

        string evidenceText;
        string reasonText;
        // With exactly one adjust side, the evidence is prefixed ONE_ADJUST and the reason depends
        // on whether the other side moves at all (Level above 0).
        if (aAdjust || bAdjust)
        {
            var adjustLabel = aAdjust ? labelA : labelB;
            var adjustScore = aAdjust ? a : b;
            var otherLabel = aAdjust ? labelB : labelA;
            var otherScore = aAdjust ? b : a;

            evidenceText = $"ONE_ADJUST;A:{a.ReasonCode};B:{b.ReasonCode}";
            reasonText = otherScore.Level > 0 ? $"{adjustLabel}様に整えたい兆しがある一方、{otherLabel}様は恋愛・結婚運に動きが見られ、整えたい面と動きやすい面が同時に出やすい年です（{adjustLabel}様: {adjustScore.ReasonText} / {otherLabel}様: {otherScore.ReasonText}）" : $"{adjustLabel}様の側に負荷が寄りやすい年です（{adjustLabel}様: {adjustScore.ReasonText}）。{otherLabel}様はこの年、恋愛・結婚運に目立ったアスペクトの重なりが見られません。";
            return new ThemeYearScore(ThemeKind.Relationship, year, level, evidenceText, reasonText);
        }

        // Neither side is adjust here, so Level > 0 means rising or strong.
        var movers = new List<string>();
        if (a.Level > 0)
        {
            movers.Add(labelA);
        }
        if (b.Level > 0)
        {
            movers.Add(labelB);
        }

        evidenceText = $"A:{a.ReasonCode};B:{b.ReasonCode}";
        reasonText = movers.Count == 0
            ? $"{labelA}様・{labelB}様とも、この年は恋愛・結婚運に目立ったアスペクトの重なりが見られず、平常運です。"
            : $"{string.Join("・", movers)}様の恋愛・結婚運が動きやすい年です（{labelA}様: {a.ReasonText} {labelB}様: {b.ReasonText}）";

        return new ThemeYearScore(ThemeKind.Relationship, year, level, evidenceText, reasonText);
    }

    /// <summary>対象テーマのハウスを「第Nハウス（サイン）」＋在室天体の語りにまとめる。</summary>
    public static ThemeProfile BuildProfile(NatalChart chart, ThemeKind theme)
    {
        ArgumentNullException.ThrowIfNull(chart);

        // The profile and the scores read the same ThemeHouses table, so both always describe the
        // same house.
        var houseNumber = HouseFor(theme);
        var houseLabel = $"第{houseNumber}ハウス";

        var cusp = chart.Houses.FirstOrDefault(h => h.House == houseNumber);
        // A chart without the theme's cusp shows the sign as 不明 instead of failing.
        var sign = cusp is null ? "不明" : WesternAstroGlossary.SignJa(cusp.Sign);

        var pointsInHouse = chart.Points.Where(p => p.House == houseNumber).ToList();
        var placementsText = pointsInHouse.Count == 0
            ? "在室する天体・感受点はありません"
            : string.Join("・", pointsInHouse.Select(p => $"{WesternAstroGlossary.PointJa(p.Key)}（{WesternAstroGlossary.SignJa(p.Sign)}）"));

        var summaryText = $"{DisplayName(theme)}に関わるのは{houseLabel}（{sign}）です。{houseLabel}には{placementsText}。";
        return new ThemeProfile(houseLabel, sign, placementsText, summaryText);
    }

    /// <summary>
    /// This order is what Compute uses when no themes are passed.
    /// </summary>
    public static readonly IReadOnlyList<ThemeKind> AllThemes = [ThemeKind.Overall, ThemeKind.Wealth, ThemeKind.Health, ThemeKind.Relationship, ThemeKind.Career, ThemeKind.Moving];

    /// <summary>
    /// DisplayName throws KeyNotFoundException for a theme not listed here.
    /// </summary>
    private static readonly IReadOnlyDictionary<ThemeKind, string> DisplayNames = new Dictionary<ThemeKind, string>
    {
        [ThemeKind.Overall] = "総合運",
        [ThemeKind.Wealth] = "金運",
        [ThemeKind.Health] = "健康・体調",
        [ThemeKind.Relationship] = "恋愛・結婚",
        [ThemeKind.Career] = "仕事・転職",
        [ThemeKind.Moving] = "住まい・移動",
    };

    /// <summary>テーマが見るハウス（総合1・金運2・健康6・恋愛7・仕事10・住まい4）。</summary>
    private static readonly IReadOnlyDictionary<ThemeKind, int> ThemeHouses = new Dictionary<ThemeKind, int>
    {
        [ThemeKind.Overall] = 1,
        [ThemeKind.Wealth] = 2,
        [ThemeKind.Health] = 6,
        [ThemeKind.Relationship] = 7,
        [ThemeKind.Career] = 10,
        [ThemeKind.Moving] = 4,
    };

    /// <summary>整えたい時期（adjust）を判定する硬いアスペクト。</summary>
    private static readonly IReadOnlySet<AspectType> HardAspects = new HashSet<AspectType> { AspectType.Opposition, AspectType.Square };

    /// <summary>1候補の当たり: 運行天体→ターゲットへのアスペクト（ターゲットはハウスカスプ or 在室する感受天体）。</summary>
    private sealed record CandidateHit(string TransitKey, string TargetKey, string TargetLabel, AspectType Aspect, double Orb);

    /// <summary>ハウス在室の語り。</summary>
    public sealed record ThemeProfile(string HouseLabel, string SignText, string PlacementsText, string SummaryText);
}
