/*
 * Holds id and display-name constants for the two premium-only design themes. Each id is paired
 * with the Japanese label declared just after it.
 */
namespace WesternAstroPro.Application.Operations;

/// <summary>プレミアム PDF・レポートで選べる図解 UI テーマ ID。</summary>
public static class WesternAstroProPremiumDesignThemeCatalog
{
    /// <summary>星座紺（濃紺）。</summary>
    public const string SeizaKonId = "seiza-kon";

    public const string SeizaKonDisplayName = "星座紺（濃紺・プレミアム限定）";

    /// <summary>生成り金（クリーム×金）。</summary>
    public const string KinariKinId = "kinari-kin";

    public const string KinariKinDisplayName = "生成り金（クリーム×金・プレミアム限定）";
}
