/*
 * Japanese display names for chart points, signs, aspects, house systems, zodiacs, elements and
 * modalities, and the element and modality of each sign. A point key that is not listed comes back
 * unchanged, so callers strip prefixes such as "d." or "A " themselves.
 */
namespace WesternAstroPro.Core.Domain;

/// <summary>西洋占星術用語の日本語表記。</summary>
public static class WesternAstroGlossary
{
    /// <summary>
    /// Each key maps to a full Japanese name and a short label, and lookups use the default
    /// case-sensitive string comparer, so "sun" is not found.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Name, string Short)> Points = new Dictionary<string, (string, string)>
    {
        ["Sun"] = ("太陽", "太"), ["Moon"] = ("月", "月"), ["Mercury"] = ("水星", "水"), ["Venus"] = ("金星", "金"),
        ["Mars"] = ("火星", "火"), ["Jupiter"] = ("木星", "木"), ["Saturn"] = ("土星", "土"), ["Uranus"] = ("天王星", "天"),
        ["Neptune"] = ("海王星", "海"), ["Pluto"] = ("冥王星", "冥"), ["Asc"] = ("ASC", "AS"), ["MC"] = ("MC", "MC"),
        ["NorthNode"] = ("ドラゴンヘッド", "DH"), ["SouthNode"] = ("ドラゴンテイル", "DT"), ["Lilith"] = ("リリス", "Li"), ["Vertex"] = ("バーテックス", "Vx"),
    };

    /// <summary>
    /// Indexed by the ZodiacSign ordinal, so the order must stay Aries first through Pisces last.
    /// </summary>
    private static readonly string[] Signs = ["牡羊座", "牡牛座", "双子座", "蟹座", "獅子座", "乙女座", "天秤座", "蠍座", "射手座", "山羊座", "水瓶座", "魚座"];

    /// <summary>
    /// A key missing from the table is returned as given, e.g. "Chiron" stays "Chiron".
    /// </summary>
    public static string PointJa(string key) => Points.TryGetValue(key, out var p) ? p.Name : key;

    /// <summary>
    /// Falls back to the key in the same way as PointJa.
    /// </summary>
    public static string PointShort(string key) => Points.TryGetValue(key, out var p) ? p.Short : key;

    /// <summary>
    /// A value outside 0..11 cast to ZodiacSign throws IndexOutOfRangeException here.
    /// </summary>
    public static string SignJa(ZodiacSign sign) => Signs[(int)sign];

    /// <summary>「座」を除いた短い表記（例: 牡羊）。</summary>
    public static string SignShort(ZodiacSign sign) => Signs[(int)sign].TrimEnd('座');

    /// <summary>
    /// None, and any value not listed, falls to the default arm and gives なし.
    /// </summary>
    public static string AspectJa(AspectType type) => type switch
    {
        AspectType.Conjunction => "コンジャンクション",
        AspectType.Sextile => "セクスタイル",
        AspectType.Square => "スクエア",
        AspectType.Trine => "トライン",
        AspectType.Opposition => "オポジション",
        AspectType.SemiSextile => "セミセクスタイル",
        AspectType.SemiSquare => "セミスクエア",
        AspectType.Sesquiquadrate => "セスキコードレート",
        AspectType.Quincunx => "クインカンクス",
        _ => "なし",
    };

    /// <summary>方式名のみ（「方式」「ハウス」は呼び出し側が付ける）。</summary>
    public static string HouseSystemJa(HouseSystem system) => system switch
    {
        HouseSystem.Placidus => "プラシダス",
        HouseSystem.Koch => "コッホ",
        HouseSystem.Regiomontanus => "レギオモンタヌス",
        HouseSystem.Campanus => "カンパヌス",
        HouseSystem.Topocentric => "トポセントリック",
        HouseSystem.Porphyry => "ポルピュリオス",
        HouseSystem.Equal => "イコール",
        _ => "ホールサイン",
    };

    /// <summary>全角括弧の補足付き（例: トロピカル（季節基準））。</summary>
    public static string ZodiacTypeJa(ZodiacType zodiac) =>
        zodiac == ZodiacType.Sidereal ? "サイデリアル（恒星基準）" : "トロピカル（季節基準）";

    /// <summary>
    /// Water is the default arm, so any value past Air also maps to 水.
    /// </summary>
    public static string ElementJa(Element element) => element switch
    {
        Element.Fire => "火",
        Element.Earth => "地",
        Element.Air => "風",
        _ => "水",
    };

    /// <summary>
    /// Mutable is the default arm, so any value past Fixed also maps to 柔軟.
    /// </summary>
    public static string ModalityJa(Modality modality) => modality switch
    {
        Modality.Cardinal => "活動",
        Modality.Fixed => "不動",
        _ => "柔軟",
    };

    /// <summary>
    /// Leo is ordinal 4, and 4 % 4 = 0 gives Fire; Scorpio is 7, and 7 % 4 = 3 gives Water.
    /// </summary>
    public static Element ElementOf(ZodiacSign sign) => (Element)((int)sign % 4);

    /// <summary>
    /// Capricorn is ordinal 9, and 9 % 3 = 0 gives Cardinal; Pisces is 11, and 11 % 3 = 2 gives
    /// Mutable.
    /// </summary>
    public static Modality ModalityOf(ZodiacSign sign) => (Modality)((int)sign % 3);
}
