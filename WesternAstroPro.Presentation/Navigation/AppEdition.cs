/*
 * Exposes one fixed edition value and boolean checks against it; since every flag compares the
 * same Kind, exactly one edition flag is true, and IsProLevel covers both Pro and Premium.
 */
namespace WesternAstroPro.Presentation.Navigation;

/// <summary>
/// 現在のエディション（FortuneEditionKind の固定値）を判定する Western 側ヘルパ。
/// UI 上の表示・操作の出し分けに使う。
/// 唯一の責任は IsPro／IsStandard／IsLearning／IsTrial／IsPremium フラグの公開のみ。
/// </summary>
public static class AppEdition
{
    /// <summary>
    /// Kind has no setter, so the edition cannot change at run time.
    /// </summary>
    public static FortuneEditionKind Kind { get; } = FortuneEditionKind.Premium;

    public static bool IsPro => Kind == FortuneEditionKind.Pro;

    public static bool IsStandard => Kind == FortuneEditionKind.Standard;

    public static bool IsLearning => Kind == FortuneEditionKind.Learning;

    public static bool IsTrial => Kind == FortuneEditionKind.Trial;

    public static bool IsPremium => Kind == FortuneEditionKind.Premium;

    /// <summary>ProまたはPremiumのどちらか（トライアル時間制は判定しない）。</summary>
    public static bool IsProLevel => IsPro || IsPremium;
}
