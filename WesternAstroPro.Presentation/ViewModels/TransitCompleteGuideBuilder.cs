/*
 * Produces the reading lines of the transit guide, one for each outer planet paired with each main
 * natal point: five times four, twenty lines in all. Each line's text joins the Japanese names and
 * domains from the glossary and ReadingMaster. It then lists one theme per major aspect from
 * ForecastCalculator. Jupiter, Saturn and Uranus also get a pointer to their life cycles, and the
 * same cycle labels form the line's classification column.
 */
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Text;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// 「トランジット完全ガイド」の解釈文行を生成する。
/// タブ名（運行星＋ネイタル天体）／神話・儀礼軸（トランジットの**10の基本テーマ**＝主要アスペクト定義の天体テーマ）／詳細（天体が象徴する領分・アスペクトの語義＝
/// <c>WesternAstroGlossary</c> と <c>ReadingMaster</c> の共用語彙＝テーマ／周期深読み本文 <c>specialized-readings.json</c>
/// ＝<c>transit_and_progression</c>と同出典・参照リンク）の三段構成を明示する。
/// トランジットは転機を数えない。「転機」「転機の大きさ（3点指標）」等の文言は本生成器に置かない（禁止語＝`ReadingMaster.ProhibitedScaleWords`）。
/// </summary>
public static class TransitCompleteGuideBuilder
{
    /// <summary>
    /// This is the group value of every line BuildLines returns.
    /// </summary>
    public const string Group = "トランジット完全ガイド";

    /// <summary>
    /// The order of this array and of NatalMainPoints sets the order of the output: every natal
    /// point of Jupiter comes first, then every natal point of Saturn, and so on.
    /// </summary>
    private static readonly string[] OuterPlanets =
    {
        TransitCatalog.Jupiter,
        TransitCatalog.Saturn,
        TransitCatalog.Uranus,
        TransitCatalog.Neptune,
        TransitCatalog.Pluto,
    };

    private static readonly string[] NatalMainPoints =
    {
        NatalPointKeys.Sun,
        NatalPointKeys.Moon,
        NatalPointKeys.Mars,
        NatalPointKeys.Ascendant,
    };

    /// <summary>Native transit vocabulary intentionally excludes Quincunx (inconjunct style data).</summary>
    private static readonly AspectType[] MajorAspects =
    {
        AspectType.Conjunction,
        AspectType.Opposition,
        AspectType.Trine,
        AspectType.Square,
        AspectType.Sextile,
    };

    /// <summary>西洋占星の周期技法「周期深読み」（specialized-readings.json の transit_and_progression 本文）で、
    /// 当該運行星ごとに巡ってくる主要トランジット周期。建前上の区分として「トランジット完全ガイド」側には残しているが、
    /// 周期は本来トランジットの区分に属さない。詳細は「周期深読み」解説文を参照させるための参照用ヒント。</summary>
    private static readonly IReadOnlyDictionary<string, string[]> CycleTechniqueLabelsByPlanet =
        new Dictionary<string, string[]>
        {
            [TransitCatalog.Jupiter] = ["ジュピター・リターンとサターンへの残影"],
            [TransitCatalog.Saturn] = ["サターン・リターン", "サターン・リターンとウラノスへの残影"],
            [TransitCatalog.Uranus] = ["ウラノス・オポジションとその他の周期"],
        };

    /// <summary>完全ガイドの行を生成する。</summary>
    public static IReadOnlyList<ReadingLineDto> BuildLines(NatalChart chart)
    {
        var lines = new List<ReadingLineDto>();

        foreach (var planet in OuterPlanets)
        {
            var planetJa = WesternAstroGlossary.PointJa(planet);
            var planetDomain = ReadingMaster.PointDomain(planet); // 領分は解釈文庫を唯一正とする

            foreach (var natalPoint in NatalMainPoints)
            {
                var natalJa = WesternAstroGlossary.PointJa(natalPoint);
                var natalDomain = ReadingMaster.PointDomain(natalPoint);
                // Every natal point gets the same five aspect entries, each written as the aspect
                // name, an equals sign and the theme, and joined with a slash.
                var aspectThemes = MajorAspects
                    .Select(a => $"{WesternAstroGlossary.AspectJa(a)}＝{ForecastCalculator.ThemeFor(planet, a)}")
                    .ToList();

                var domain = new System.Text.StringBuilder();
                domain.Append(planetJa).Append("は").Append(planetDomain).Append("を、")
                    .Append("ネイタルの").Append(natalJa).Append("は").Append(natalDomain).Append("を象徴します。");
                domain.Append("運行中の").Append(planetJa).Append("がネイタルの").Append(natalJa)
                    .Append("へ主要アスペクトを結ぶとき、角度ごとに次のようなテーマが強調される傾向があります。")
                    .Append(string.Join("／", aspectThemes)).Append('。');

                // Neptune and Pluto have no entry here, so their text ends after the aspect
                // themes.
                if (CycleTechniqueLabelsByPlanet.TryGetValue(planet, out var cycles))
                {
                    domain.Append(" 生涯で巡る主要トランジット周期としては")
                        .Append(string.Join("・", cycles))
                        .Append("があり、一生鑑定書の解説文庫「周期深読み」でさらに詳しく扱っています。");
                }

                // When TryGetValue misses, the out variable is null, so Neptune and Pluto get a
                // dash. Saturn's two labels are joined with a middle dot.
                var classification = cycles == null ? "—" : string.Join("・", cycles);
                // The line title is the planet name and the natal point name joined by a
                // multiplication sign.
                lines.Add(new ReadingLineDto(Group, planetJa + "×" + natalJa, classification, domain.ToString()));
            }
        }

        return lines;
    }
}
