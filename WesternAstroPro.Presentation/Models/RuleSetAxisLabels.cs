/*
 * Ordered tables that map Japanese display labels to rule-set domain values, one table per axis.
 * Labels fills a picker, LabelOf turns a stored value into its label, and Parse turns a chosen
 * label back into a value. Both lookups fall back to each table's first entry, so that entry must
 * stay the default, and an empty table would throw.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Presentation.Models;

/// <summary>ルールセット各軸の表示ラベルとドメイン値の対応表。</summary>
public static class RuleSetAxisLabels
{
    public static readonly (string Label, ZodiacType Value)[] Zodiac =
    {
        ("トロピカル（季節基準・標準）", ZodiacType.Tropical),
        ("サイデリアル（恒星基準・アヤナムシャ補正）", ZodiacType.Sidereal)
    };

    public static readonly (string Label, HouseSystem Value)[] House =
    {
        ("プラシダス（最も一般的・標準）", HouseSystem.Placidus),
        ("ホールサイン（古典・出生時刻誤差に強い）", HouseSystem.WholeSign),
        ("イコール（ASCから30度均等・高緯度に強い）", HouseSystem.Equal),
        ("コッホ（出生地緯度重視・中欧で普及）", HouseSystem.Koch),
        ("ポルフィリウス（象限三分割）", HouseSystem.Porphyry),
        ("レギオモンタヌス（天の赤道分割）", HouseSystem.Regiomontanus),
        ("カンパヌス（地平を大圏分割）", HouseSystem.Campanus),
        ("トポセントリック（出生地基準の近似）", HouseSystem.Topocentric)
    };

    public static readonly (string Label, AspectProfile Value)[] Aspect =
    {
        ("モダン標準（一般的なオーブ）", AspectProfile.ModernStandard),
        ("古典（広めのオーブ）", AspectProfile.Classical),
        ("厳格（狭めのオーブ）", AspectProfile.Strict),
        ("広め（ゆるめのオーブ）", AspectProfile.Wide),
        ("カスタム（個別指定）", AspectProfile.Custom)
    };

    /// <summary>
    /// Here the value is a flag for whether minor aspects are included, and false comes first so
    /// that it is the fallback.
    /// </summary>
    public static readonly (string Label, bool Value)[] MinorAspect =
    {
        ("メジャーアスペクトのみ（標準）", false),
        ("マイナーアスペクトも併用（深掘り）", true)
    };

    public static IReadOnlyList<string> Labels<T>((string Label, T Value)[] axis) =>
        axis.Select(a => a.Label).ToArray();

    /// <summary>
    /// When the value is not in the table, FirstOrDefault returns a default tuple whose Label is
    /// null, so the ?? falls through to the first label; for example, a house system missing from
    /// House shows the Placidus label.
    /// </summary>
    public static string LabelOf<T>((string Label, T Value)[] axis, T value) =>
        axis.FirstOrDefault(a => a.Value!.Equals(value)).Label ?? axis[0].Label;

    /// <summary>未知の文字列は既定値にフォールバックする。</summary>
    public static T Parse<T>((string Label, T Value)[] axis, string label)
    {
        var hit = axis.FirstOrDefault(a => a.Label == label);
        // A miss gives a tuple with a null Label, because every real entry has a label, so an
        // unknown string yields axis[0].Value; for example, MinorAspect gives false.
        return hit.Label is null ? axis[0].Value : hit.Value;
    }
}
