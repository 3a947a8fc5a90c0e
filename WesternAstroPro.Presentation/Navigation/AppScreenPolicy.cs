/*
 * Decides whether a screen may open: IsAllowed lets every screen through under Premium and
 * otherwise blocks only the screens in PremiumOnlyScreens.
 */
namespace WesternAstroPro.Presentation.Navigation;

/// <summary>
/// 画面単位の機能アクセスポリシー。
/// Premium エディションでのみ開ける画面を PremiumOnlyScreens に列挙し、AppEdition に問い合わせて可否を判定する。
/// </summary>
public static class AppScreenPolicy
{
    public static readonly IReadOnlySet<AppScreen> PremiumOnlyScreens = new HashSet<AppScreen>
    {
        AppScreen.ReportStudio,
        AppScreen.LibraryViewer,
        AppScreen.LiveCockpit,
        AppScreen.MailReadingPack,
        AppScreen.PresentationMode,
        AppScreen.ThemeLifeMap,
        AppScreen.ThemeWealth,
        AppScreen.ThemeHealth,
        AppScreen.ThemeRelationship,
        AppScreen.ThemeCareer,
        AppScreen.ThemeMoving,
    };

    /// <summary>
    /// A screen missing from the set is open to every edition, so a new Premium screen stays open
    /// until it is added there.
    /// </summary>
    public static bool IsAllowed(AppScreen screen) => AppEdition.IsPremium || !PremiumOnlyScreens.Contains(screen);
}
