/*
 * Builds a sectioned Japanese reading from a computed natal chart and returns it as one string.
 * Generate resolves the requested theme, then calls the section writers in a fixed order. Each
 * writer appends a heading and lines to one shared StringBuilder and usually ends with a blank
 * line. The premium deep-dive writers add nothing unless PremiumReadingLibrary.Enabled is set and
 * their library lookup finds an entry. Sections that depend on houses or the Ascendant fall back
 * to explanatory text or are skipped when the birth time is unknown or no house cusps were
 * computed.
 */
using System.Text;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Text.Library;

namespace WesternAstroPro.Text;

/// <summary>
/// プロ鑑定文生成エンジン。天体 × サイン × ハウス × アスペクト × ディグニティ の対応表を元に、
/// ネイタルチャートの構造化データから長文鑑定文を組み立てる。
/// </summary>
public sealed class ProfessionalReadingTextGenerator : IProfessionalReadingTextGenerator
{
    /// <summary>
    /// ResolveTheme scans these in array order and returns the first one contained in the request,
    /// so the order decides which theme wins when a request names several.
    /// </summary>
    private static readonly string[] KnownThemes = { "総合", "恋愛", "結婚", "仕事", "転職", "健康", "金運" };
    /// <summary>
    /// The ten planets used for the retrograde list, house counts, planet-in-house passages and the
    /// planets listed under each theme house.
    /// </summary>
    private static readonly string[] CorePlanets = { "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto" };

    public string Generate(NatalChart chart, string theme)
    {
        // A null chart is rejected at once. Sun and Moon are read later without null checks, so
        // every chart must carry them.
        ArgumentNullException.ThrowIfNull(chart);
        var sb = new StringBuilder();
        // A blank or whitespace name falls back to a generic honorific, so the greeting never
        // prints an empty name.
        var name = string.IsNullOrWhiteSpace(chart.Input.Name) ? "ご相談者" : chart.Input.Name;
        // themeKey is the normalised theme that drives section logic, while themeLabel keeps the
        // caller's own wording for headings. For example, a request asking about love gives the
        // key 恋愛 but keeps the full request text as the label.
        var themeKey = ResolveTheme(theme);
        var themeLabel = string.IsNullOrWhiteSpace(theme) ? "総合鑑定" : theme;

        // Section order here is the order the reader sees. Each writer appends independently, so
        // sections can be reordered without touching the others.
        AppendOverview(sb, chart, name, themeLabel);
        AppendSun(sb, chart);
        AppendMoon(sb, chart);
        AppendAscendant(sb, chart);
        AppendPlanets(sb, chart);
        AppendPlanetSignDeepDive(sb, chart);
        AppendAspects(sb, chart);
        AppendAspectDeepDive(sb, chart);
        AppendElementBalance(sb, chart);
        AppendHouseEmphasis(sb, chart);
        AppendPlanetHouseDeepDive(sb, chart);
        AppendSensitivePointDeepDive(sb, chart);
        AppendThemeDeepDive(sb, chart, themeKey, themeLabel, name);
        AppendDisclaimer(sb, chart);

        // Sections end with a blank line or a trailing newline, and TrimEnd strips that final
        // whitespace from the returned text.
        return sb.ToString().TrimEnd();
    }

    // ---------- セクション ----------

    private static void AppendOverview(StringBuilder sb, NatalChart chart, string name, string themeLabel)
    {
        sb.AppendLine($"【総論（{themeLabel}）】");
        var sun = chart.Sun;
        var moon = chart.Moon;
        var asc = chart.Ascendant;
        // Without an Ascendant the sentence swaps in a clause saying the reading centres on Sun
        // and Moon, so the overview still reads as one sentence.
        var ascText = asc is null ? "アセンダント（ASC）は出生時刻が必要なため、ここでは太陽・月を中心に読み進めます" : $"アセンダント（ASC）は{SignJa(asc.Sign)}";
        sb.AppendLine($"{name}様のネイタルチャートは、太陽が{SignJa(sun.Sign)}、月が{SignJa(moon.Sign)}、{ascText}に位置しています。" +
                      "太陽は人生の目的と自分らしさ、月は感情の基盤、ASC は外に見せる第一印象を表し、この三点が人物像の骨格になります。");
        sb.AppendLine($"採用している前提は、{ZodiacTypeJa(chart.Settings.Zodiac)}・{HouseSystemJa(chart.HouseSystemUsed)}方式です。" +
                      "黄道帯やハウス方式は流派によって異なり、本書はこの前提での参考値としてお読みください。");
        // Only an unknown birth time adds the caveat about ASC, MC, houses and the Moon's degree.
        // A known time adds nothing here.
        if (!chart.Input.TimeKnown)
        {
            sb.AppendLine("なお出生時刻が未確定のため、ASC・MC・ハウス配置、および月の度数は参考値として扱っています。" +
                          "正確な出生時刻が分かると、これらの精度が高まります。");
        }
        AppendBlank(sb);
    }

    private static void AppendSun(StringBuilder sb, NatalChart chart)
    {
        var sun = chart.Sun;
        sb.AppendLine("【太陽サイン（人生のテーマ）】");
        sb.AppendLine($"太陽は{SignJa(sun.Sign)}（{sun.DegreeText}）にあります。{ReadingMaster.SunInSign(sun.Sign)}。");
        sb.AppendLine($"{SignJa(sun.Sign)}は{ReadingMaster.SignKeywords(sun.Sign)}が持ち味です。{ReadingMaster.SignAdvice(sun.Sign)}。");
        // House lines appear only when a house number was computed. A null House silently drops
        // the sentence.
        if (sun.House is int h)
        {
            sb.AppendLine($"太陽は第{h}ハウス（{ReadingMaster.HouseTheme(h)}）にあり、{ReadingMaster.HouseTheme(h)}の分野で自分らしさを発揮しやすい配置です。");
        }
        AppendBlank(sb);
    }

    private static void AppendMoon(StringBuilder sb, NatalChart chart)
    {
        var moon = chart.Moon;
        sb.AppendLine("【月サイン（感情の基盤）】");
        sb.AppendLine($"月は{SignJa(moon.Sign)}（{moon.DegreeText}）にあります。{ReadingMaster.MoonInSign(moon.Sign)}。");
        sb.AppendLine("月は素の自分・安心できる状態を示します。疲れた時ほど、この傾向に沿った過ごし方が心を回復させやすくなります。");
        if (moon.House is int h)
        {
            sb.AppendLine($"月は第{h}ハウス（{ReadingMaster.HouseTheme(h)}）にあり、{ReadingMaster.HouseTheme(h)}の分野で心が動きやすく、安心や満足を得やすい配置です。");
        }
        AppendBlank(sb);
    }

    private static void AppendAscendant(StringBuilder sb, NatalChart chart)
    {
        sb.AppendLine("【ASC（第一印象）】");
        var asc = chart.Ascendant;
        if (asc is null)
        {
            sb.AppendLine("アセンダント（ASC）は出生時刻から算出するため、時刻が未確定の場合は確定できません。" +
                          "正確な出生時刻が分かると、第一印象や対外的な雰囲気をより具体的に読むことができます。");
            AppendBlank(sb);
            return;
        }
        sb.AppendLine($"アセンダント（ASC）は{SignJa(asc.Sign)}（{asc.DegreeText}）です。{ReadingMaster.AscInSign(asc.Sign)}。");
        sb.AppendLine($"ASC は人と出会ったときに自然と表に出る構えで、{ReadingMaster.SignKeywords(asc.Sign)}が外見や雰囲気ににじみ出やすくなります。" +
                      "太陽（内なる自分）との違いを知っておくと、印象と本心のギャップを上手に活かせます。");
        // MC is optional even when the Ascendant exists, and its sentence is added only when the
        // chart provides it.
        if (chart.Midheaven is { } mc)
        {
            sb.AppendLine($"天頂（MC）は{SignJa(mc.Sign)}（{mc.DegreeText}）にあり、社会で見せる顔や目指す到達点には{ReadingMaster.SignKeywords(mc.Sign)}が表れやすい傾向です。");
        }
        AppendBlank(sb);
    }

    private static void AppendPlanets(StringBuilder sb, NatalChart chart)
    {
        sb.AppendLine("【天体の配置】");
        sb.AppendLine("太陽・月のほかの天体も、それぞれが司る人生の領域に色をつけています。主な天体の在りかを読みます。");
        // Only the five planets from Mercury to Saturn get a line here. Sun and Moon have their
        // own sections, and the outer planets are left out of this list. Planets missing from the
        // chart are skipped.
        foreach (var key in new[] { "Mercury", "Venus", "Mars", "Jupiter", "Saturn" })
        {
            var p = chart.Point(key);
            if (p is null) continue;
            var retro = p.Retrograde ? "（逆行）" : "";
            var house = p.House is int h ? $"・第{h}ハウス（{ReadingMaster.HouseTheme(h)}）" : "";
            sb.AppendLine($"・{PointJa(key)}＝{SignJa(p.Sign)}{retro}{house}：{ReadingMaster.PointDomain(key)}に、{ReadingMaster.SignKeywords(p.Sign)}の色が出やすい配置です。");
        }
        // Unlike the list above, the retrograde scan covers all ten core planets, so a retrograde
        // outer planet is named here even though it got no line of its own.
        var retrogrades = CorePlanets.Select(chart.Point).Where(p => p is not null && p.Retrograde).Select(p => PointJa(p!.Key)).ToList();
        if (retrogrades.Count > 0)
        {
            sb.AppendLine($"逆行している天体は{string.Join("・", retrogrades)}です。逆行は、その領域の力が外向きより内向きに働きやすく、" +
                          "じっくり見直したり自分のペースで深めたりする形で活きやすい傾向を示します。");
        }
        if (chart.Dignities.Count > 0)
        {
            // Only dignities scoring 4 or more are mentioned. A chart whose dignities all score
            // lower produces no dignity sentence.
            var dignified = chart.Dignities.Where(d => d.Score >= 4)
                .Select(d => $"{PointJa(d.Point)}（{d.Note}）").ToList();
            if (dignified.Count > 0)
            {
                sb.AppendLine($"古典的な品位（ディグニティ）では、{string.Join("・", dignified)}が力を得やすい配置です。" +
                              "これらの天体が司る分野は、持ち味として素直に発揮しやすくなります。");
            }
        }
        AppendBlank(sb);
    }

    private static void AppendPlanetSignDeepDive(StringBuilder sb, NatalChart chart)
    {
        // Premium deep-dive sections are skipped when the library is disabled, leaving the
        // standard reading unchanged.
        if (!PremiumReadingLibrary.Enabled)
        {
            return;
        }

        // Entries are collected first so that the heading is written only if at least one library
        // passage exists for this chart.
        var entries = new List<PremiumReadingEntry>();

        var sunEntry = PlanetSignLibrary.Find("Sun", chart.Sun.Sign);
        if (sunEntry is not null)
        {
            entries.Add(sunEntry);
        }

        var moonEntry = PlanetSignLibrary.Find("Moon", chart.Moon.Sign);
        if (moonEntry is not null)
        {
            entries.Add(moonEntry);
        }

        foreach (var key in new[] { "Mercury", "Venus", "Mars", "Jupiter", "Saturn" })
        {
            var point = chart.Point(key);
            if (point is null) continue;
            var entry = PlanetSignLibrary.Find(key, point.Sign);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        if (entries.Count == 0)
        {
            return;
        }

        sb.AppendLine("【天体×星座の深読み】");
        foreach (var entry in entries)
        {
            sb.AppendLine(entry.Body);
        }
        AppendBlank(sb);
    }

    private static void AppendAspects(StringBuilder sb, NatalChart chart)
    {
        sb.AppendLine("【主要アスペクト】");
        // Major aspects are ranked by strength, strongest first, with the tighter orb breaking
        // ties. AppendAspectDeepDive repeats this ordering so both sections agree.
        var major = chart.Aspects.Where(a => a.IsMajor).OrderByDescending(a => a.Strength).ThenBy(a => a.Orb).ToList();
        if (major.Count == 0)
        {
            sb.AppendLine("採用しているオーブの範囲では、メジャーアスペクト（主要な角度）は強く成立していません。" +
                          "天体それぞれの性質が独立して表れやすく、各分野を別々に活かしていく構成です。");
            AppendBlank(sb);
            return;
        }
        sb.AppendLine("アスペクトは天体どうしの角度の関係で、性質がどう響き合うかを示します。結びつきの強い順に、主なものを読みます。");
        // Only the top five aspects are printed, but the tense and soft tally below counts every
        // major aspect.
        foreach (var a in major.Take(5))
        {
            sb.AppendLine($"・{PointJa(a.PointA)} {AspectJa(a.Type)} {PointJa(a.PointB)}（オーブ{a.Orb:0.0}°）：{ReadingMaster.AspectPairNote(a.PointA, a.PointB)}。{ReadingMaster.AspectMeaning(a.Type)}。");
        }
        // Squares and oppositions count as tense, trines and sextiles as soft, and any other major
        // type counts as neither. For example, three tense and two soft aspects give the tense
        // sentence. An equal count prints neither sentence.
        var tense = major.Count(a => a.Type is AspectType.Square or AspectType.Opposition);
        var soft = major.Count(a => a.Type is AspectType.Trine or AspectType.Sextile);
        if (tense > soft)
        {
            sb.AppendLine("緊張のアスペクト（スクエア・オポジション）がやや多く、課題を乗りこえる過程で力が鍛えられるタイプです。" +
                          "ぶつかりを成長の材料として捉えると、粘り強い実力が育ちます。");
        }
        else if (soft > tense)
        {
            sb.AppendLine("調和のアスペクト（トライン・セクスタイル）がやや多く、生まれ持った才能を自然に発揮しやすいタイプです。" +
                          "当たり前にできることほど、意識して活かすと強みになります。");
        }
        AppendBlank(sb);
    }

    private static void AppendAspectDeepDive(StringBuilder sb, NatalChart chart)
    {
        if (!PremiumReadingLibrary.Enabled)
        {
            return;
        }

        // Every major aspect is considered here, not just the five shown above, so lower-ranked
        // aspects can still contribute passages.
        var orderedAspects = chart.Aspects.Where(a => a.IsMajor)
            .OrderByDescending(a => a.Strength).ThenBy(a => a.Orb).ToList();

        var entries = new List<PremiumReadingEntry>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var aspect in orderedAspects)
        {
            var entry = AspectLibrary.Find(aspect.PointA, aspect.PointB, aspect.Type);
            // HashSet.Add returns false for a key already seen, so when two aspects resolve to the
            // same library entry its passage appears only once, at the higher-ranked aspect's
            // position.
            if (entry is not null && seenKeys.Add(entry.Key))
            {
                entries.Add(entry);
            }
        }

        if (entries.Count == 0)
        {
            return;
        }

        sb.AppendLine("【アスペクトの深読み】");
        foreach (var entry in entries)
        {
            sb.AppendLine(entry.Body);
        }
        AppendBlank(sb);
    }

    private static void AppendElementBalance(StringBuilder sb, NatalChart chart)
    {
        sb.AppendLine("【四元素と三モードのバランス】");
        var elements = chart.Balance.Elements;
        var modalities = chart.Balance.Modalities;
        // Elements and modalities are listed in a fixed order, and Count shows 0 for any key
        // absent from the dictionary.
        var elems = string.Join("　", new[] { Element.Fire, Element.Earth, Element.Air, Element.Water }.Select(e => $"{ElementJa(e)}{Count(elements, e)}"));
        var mods = string.Join("　", new[] { Modality.Cardinal, Modality.Fixed, Modality.Mutable }.Select(m => $"{ModalityJa(m)}{Count(modalities, m)}"));
        sb.AppendLine($"天体が占めるエレメント（元素）は、{elems}となっています。");
        // TopKey and LowKey sort the dictionary by count and take the first entry. The sort is
        // stable, so ties go to whichever key the dictionary enumerates first.
        var topE = TopKey(elements);
        var lowE = LowKey(elements);
        sb.AppendLine($"最も強いのは{ElementJa(topE)}で、{ReadingMaster.ElementDominance(topE)}。一方で{ElementJa(lowE)}は控えめで、{ReadingMaster.ElementLack(lowE)}。");
        sb.AppendLine($"三モード（クロス／フィックス／ミュータブル）は、{mods}です。");
        var topM = TopKey(modalities);
        sb.AppendLine($"強いモード（三性質）は{ModalityJa(topM)}で、{ReadingMaster.ModalityDominance(topM)}。差が小さく伸びているエレメント・モードは、意識して育てる力になります。");
        AppendBlank(sb);
    }

    private static void AppendHouseEmphasis(StringBuilder sb, NatalChart chart)
    {
        sb.AppendLine("【ハウスの強調】");
        // House emphasis needs both a known birth time and computed cusps. Without them the
        // section explains the omission and stops.
        if (!chart.Input.TimeKnown || chart.Houses.Count == 0)
        {
            sb.AppendLine("ハウスは出生時刻から算出するため、時刻が未確定の場合は強調の判定を控えます。正確な出生時刻が分かると、人生のどの領域に力が集まりやすいかを具体的に読むことができます。");
            AppendBlank(sb);
            return;
        }
        // Maps house number to the number of core planets in it. GetValueOrDefault starts each new
        // house at 0.
        var houses = new Dictionary<int, int>();
        foreach (var key in CorePlanets)
        {
            if (chart.Point(key)?.House is int h)
            {
                houses[h] = houses.GetValueOrDefault(h) + 1;
            }
        }
        if (houses.Count == 0)
        {
            sb.AppendLine("天体のハウス配置が得られなかったため、ハウスの強調は割愛します。");
            AppendBlank(sb);
            return;
        }
        // A house counts as emphasised with two or more planets. Houses are listed by count,
        // highest first, and at most three are shown. For example, Sun, Mercury and Venus in the
        // 10th and Moon and Mars in the 4th list the 10th (3) before the 4th (2).
        var emphasized = houses.Where(kv => kv.Value >= 2).OrderByDescending(kv => kv.Value).ToList();
        if (emphasized.Count == 0)
        {
            sb.AppendLine("天体は特定のハウスに偏らず、人生の各領域へバランスよく散らばっています。どれか一つに偏らず、状況に応じて力を配分していけるタイプです。");
        }
        else
        {
            sb.AppendLine("複数の天体が集まり、人生で比重が大きくなりやすい領域があります。");
            foreach (var kv in emphasized.Take(3))
            {
                sb.AppendLine($"・第{kv.Key}ハウス（{ReadingMaster.HouseTheme(kv.Key)}）に{kv.Value}天体：{ReadingMaster.HouseEmphasis(kv.Key)}。");
            }
        }
        AppendBlank(sb);
    }

    private static void AppendPlanetHouseDeepDive(StringBuilder sb, NatalChart chart)
    {
        if (!PremiumReadingLibrary.Enabled)
        {
            return;
        }

        // Uses the same time-and-cusps gate as AppendHouseEmphasis, so house passages never appear
        // when house placement is only a reference value.
        if (!chart.Input.TimeKnown || chart.Houses.Count == 0)
        {
            return;
        }

        var entries = new List<PremiumReadingEntry>();
        foreach (var key in CorePlanets)
        {
            if (chart.Point(key)?.House is int house)
            {
                var entry = PlanetHouseLibrary.Find(key, house);
                if (entry is not null)
                {
                    entries.Add(entry);
                }
            }
        }

        if (entries.Count == 0)
        {
            return;
        }

        sb.AppendLine("【天体×ハウスの深読み】");
        foreach (var entry in entries)
        {
            sb.AppendLine(entry.Body);
        }
        AppendBlank(sb);
    }

    private static void AppendSensitivePointDeepDive(StringBuilder sb, NatalChart chart)
    {
        if (!PremiumReadingLibrary.Enabled)
        {
            return;
        }

        // The property pattern returns when AdditionalPoints is null or empty, and otherwise binds
        // the collection to extra.
        if (!chart.Input.TimeKnown || chart.Houses.Count == 0 ||
            chart.AdditionalPoints is not { Count: > 0 } extra)
        {
            return;
        }

        var entries = new List<PremiumReadingEntry>();
        foreach (var key in new[] { "NorthNode", "SouthNode", "Lilith", "Vertex" })
        {
            // Point keys are matched case-insensitively and the first match is used. A point that
            // is missing or has no house is skipped.
            if (extra.FirstOrDefault(ap => string.Equals(ap.Key, key, StringComparison.OrdinalIgnoreCase))?.House is int house)
            {
                var entry = SensitivePointLibrary.FindByHouse(key, house);
                if (entry is not null)
                {
                    entries.Add(entry);
                }
            }
        }

        if (entries.Count == 0)
        {
            return;
        }

        sb.AppendLine("【感受点・ノードの深読み】");
        foreach (var entry in entries)
        {
            sb.AppendLine(entry.Body);
        }
        AppendBlank(sb);
    }

    private static void AppendThemeDeepDive(StringBuilder sb, NatalChart chart, string themeKey, string themeLabel, string name)
    {
        sb.AppendLine($"【テーマ別の深掘り（{themeLabel}）】");
        var pointsForTheme = ReadingMaster.ThemePoints(themeKey);
        var housesForTheme = ReadingMaster.ThemeHouses(themeKey);

        // The intro line is chosen by the resolved key, but it prints the caller's label, so the
        // love and marriage themes share text and only the label differs. Any key without a case,
        // including 総合, falls to the general intro.
        switch (themeKey)
        {
            case "恋愛":
            case "結婚":
                sb.AppendLine($"{themeLabel}は、金星（愛し方）・月（安心の感覚）と、第5ハウス（恋愛・楽しみ）・第7ハウス（パートナーシップ）を中心に読みます。");
                break;
            case "仕事":
            case "転職":
                sb.AppendLine($"{themeLabel}は、太陽（働く目的）・火星（推進力）・土星（積み上げ）と、第10ハウス（天職）・第6ハウス（日々の仕事）を中心に読みます。");
                break;
            case "健康":
                sb.AppendLine("健康は、太陽・月・火星のリズムと、第6ハウス（健康・習慣）・第1ハウス（体質の構え）を目安に読みます。"
                              + "これは占星術上の傾向であり、医療診断ではありません。気になる症状は必ず医療機関にご相談ください。");
                break;
            case "金運":
                sb.AppendLine("金運は、金星（価値の感覚）・木星（豊かさの広がり）・土星（堅実さ）と、第2ハウス（収入・所有）・第8ハウス（共有財）を中心に読みます。");
                break;
            default:
                sb.AppendLine("総合では、太陽・月を軸に、各天体とハウスの強調を合わせて人生全体の流れを見渡します。");
                break;
        }

        // Theme points come from ReadingMaster and are not limited to CorePlanets. Points the
        // chart lacks are skipped.
        foreach (var key in pointsForTheme)
        {
            var p = chart.Point(key);
            if (p is null) continue;
            var house = p.House is int h ? $"・第{h}ハウス（{ReadingMaster.HouseTheme(h)}）" : "";
            sb.AppendLine($"・{ReadingMaster.PointForTheme(key, themeKey)}。{PointJa(key)}は{SignJa(p.Sign)}{house}にあり、{ReadingMaster.SignKeywords(p.Sign)}の形で表れやすい傾向です。");
        }

        // Theme houses are described only when houses are usable. Otherwise the section keeps just
        // the planet lines.
        if (chart.Input.TimeKnown && chart.Houses.Count > 0)
        {
            foreach (var h in housesForTheme)
            {
                // p.House == h compares a nullable int, so planets without a house never match any
                // theme house.
                var planetsInHouse = CorePlanets.Select(chart.Point).Where(p => p is not null && p.House == h).Select(p => PointJa(p!.Key)).ToList();
                var cusp = chart.Houses.FirstOrDefault(c => c.House == h);
                // A house with no matching cusp drops the cusp sentence but still gets the planet
                // sentence.
                var cuspText = cusp is null ? "" : $"カスプは{SignJa(cusp.Sign)}。";
                var planets = planetsInHouse.Count > 0
                    ? $"この領域には{string.Join("・", planetsInHouse)}が在り、テーマとして比重が大きくなりやすい配置です"
                    : "この領域に天体は入っておらず、カスプのサインの色合いで穏やかに表れます";
                sb.AppendLine($"・第{h}ハウス（{ReadingMaster.HouseTheme(h)}）：{cuspText}{planets}。");
            }
        }

        sb.AppendLine($"{name}様にとってこのテーマは、持ち味を押しつぶす制約ではなく、活かしどころを知るための地図としてお役立ていただけます。");
        AppendBlank(sb);
    }

    private static void AppendDisclaimer(StringBuilder sb, NatalChart chart)
    {
        sb.AppendLine("【鑑定にあたって】");
        sb.AppendLine($"本鑑定は西洋占星術に基づく傾向の整理であり、将来の結果や成果、的中を保証するものではありません。" +
                      $"黄道帯（{ZodiacTypeJa(chart.Settings.Zodiac)}）・ハウス方式（{HouseSystemJa(chart.HouseSystemUsed)}）・" +
                      "アスペクトのオーブは流派によって異なり、本書はその前提での通説的解釈（参考値）で記述しています。");
        sb.AppendLine("また本書は、医療・法律・税務・投資・進路・結婚などの専門的判断の代替にはなりません。" +
                      "健康・お金・契約・人生の重要な決定については、必ず各分野の専門家にご相談ください。" +
                      "鑑定はあなたの選択を縛るものではなく、自分の持ち味を活かし、より納得のいく選択をするための参考としてお使いください。");
        // At most three calculation warnings are appended, joined on one line.
        if (chart.Warnings.Count > 0)
        {
            // This is the last section and writes no blank line after it, so nothing is left for
            // TrimEnd to remove except the final newline.
            sb.AppendLine($"（計算上の注記：{string.Join(" / ", chart.Warnings.Take(3))}）");
        }
    }

    // ---------- 補助 ----------

    private static string ResolveTheme(string theme)
    {
        // Null or blank input, and input containing no known theme, both resolve to 総合. Matching
        // is an ordinal substring test, so a request mentioning both 転職 and 仕事 resolves to 仕事,
        // which comes first in KnownThemes.
        if (string.IsNullOrWhiteSpace(theme)) return "総合";
        foreach (var t in KnownThemes)
        {
            if (theme.Contains(t, StringComparison.Ordinal)) return t;
        }
        return "総合";
    }

    private static int Count<TKey>(IReadOnlyDictionary<TKey, int> dict, TKey key) => dict.TryGetValue(key, out var v) ? v : 0;
    /// <summary>
    /// First() throws if the dictionary is empty, so chart.Balance.Elements and chart.Balance.Modalities
    /// must hold at least one entry.
    /// </summary>
    private static TKey TopKey<TKey>(IReadOnlyDictionary<TKey, int> dict) => dict.OrderByDescending(kv => kv.Value).First().Key;
    private static TKey LowKey<TKey>(IReadOnlyDictionary<TKey, int> dict) => dict.OrderBy(kv => kv.Value).First().Key;

    /// <summary>
    /// These wrappers forward to WesternAstroGlossary and keep the section code short.
    /// </summary>
    private static string SignJa(ZodiacSign s) => WesternAstroGlossary.SignJa(s);
    private static string PointJa(string key) => WesternAstroGlossary.PointJa(key);
    private static string AspectJa(AspectType a) => WesternAstroGlossary.AspectJa(a);
    private static string ElementJa(Element e) => WesternAstroGlossary.ElementJa(e);
    private static string ModalityJa(Modality m) => WesternAstroGlossary.ModalityJa(m);
    private static string ZodiacTypeJa(ZodiacType z) => WesternAstroGlossary.ZodiacTypeJa(z);
    private static string HouseSystemJa(HouseSystem h) => WesternAstroGlossary.HouseSystemJa(h);

    /// <summary>
    /// Writes the empty line that separates sections in the output.
    /// </summary>
    private static void AppendBlank(StringBuilder sb) => sb.AppendLine();
}
