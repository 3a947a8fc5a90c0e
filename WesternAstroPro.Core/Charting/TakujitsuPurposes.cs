namespace WesternAstroPro.Core.Charting;

/// <summary>択日の目的を表す内部ID値です。ロジック分岐や保存形式に使われるため、
/// ローカライズで書き換えてはいけません。</summary>
public static class TakujitsuPurposes
{
    /// <summary>「開始」目的ID。新月に対応します。</summary>
    public const string Start = "開始";

    /// <summary>「契約」目的ID。満月に対応します。</summary>
    public const string Contract = "契約";

    /// <summary>「休養」目的ID。暁の月に対応します。</summary>
    public const string Rest = "休養";

    /// <summary>「整理」目的ID。下弦の月に対応します。</summary>
    public const string Organize = "整理";

    /// <summary>目的の表示順です。</summary>
    public static readonly IReadOnlyList<string> Ordered = [Start, Contract, Rest, Organize];

    /// <summary>目的ごとの月相表示ラベルです。</summary>
    public static readonly IReadOnlyDictionary<string, string> PhaseLabelByPurpose =
        new Dictionary<string, string>
        {
            [Start] = "新月（始まり）",
            [Contract] = "満月（成就）",
            [Rest] = "暁の月（休息）",
            [Organize] = "下弦の月（手放し）"
        };
}
