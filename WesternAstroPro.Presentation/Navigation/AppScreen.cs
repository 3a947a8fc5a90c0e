/*
 * Navigation targets, each with an explicit number so that stored or cast integer values keep
 * their meaning. The theme screens form one contiguous run from 23 to 28, after PresentationMode.
 */
namespace WesternAstroPro.Presentation.Navigation;

/// <summary>アプリケーション内の遷移先画面。</summary>
public enum AppScreen
{
    FirstRunDiagnostics = 0,
    ManualActivation = 1,
    Dashboard = 2,
    CustomerManagement = 3,
    IntakeExecution = 4,
    ChartWorkbench = 5,
    ChartDetails = 6,
    FortuneCycles = 7,
    RuleSetComparison = 8,
    Compatibility = 9,
    ReadingTextEditor = 10,
    PdfReport = 11,
    RuleSetSettings = 12,
    MasterDataManagement = 13,
    Practice = 14,
    AiAssistant = 15,
    SocialPost = 16,
    Settings = 17,
    ReportStudio = 18,
    LibraryViewer = 19,
    LiveCockpit = 20,
    MailReadingPack = 21,
    PresentationMode = 22,
    ThemeLifeMap = 23,
    ThemeWealth = 24,
    ThemeHealth = 25,
    ThemeRelationship = 26,
    ThemeCareer = 27,
    ThemeMoving = 28
}
