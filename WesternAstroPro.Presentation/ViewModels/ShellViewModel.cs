/*
 * Serves as the main window's view model: the toolkit's source generator turns the partial
 * properties below into change-notifying properties that the views bind to. A new natal chart
 * assigned to LastChart is passed on to the chart presenter, the library viewer and the six theme
 * view models, so every screen shows the same chart. ApplyTrialRestrictions rebuilds the
 * navigation list and the offered rule sets from the current IsTrial value. It runs again whenever
 * the activation state changes. The edition kind read from AppEdition separately chooses the
 * product name and the list of PDF design themes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.Presentation.Services;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Security;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Application.RuleSets;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Public const, so any assembly that reads it copies the value at compile time and must be
    /// rebuilt if it changes.
    /// </summary>
    public const int TrialCustomerLimit = 5;
    /// <summary>
    /// Default coordinates and time zone id form one location and should be changed together.
    /// </summary>
    private const double DefaultLatitude = 35.6895;
    private const double DefaultLongitude = 139.6917;
    private const string DefaultTimeZoneId = "Asia/Tokyo";

    /// <summary>
    /// Use cases and services are readonly, so they can't be replaced once the object is
    /// constructed.
    /// </summary>
    private readonly ExecuteReadingUseCase _executeReading;
    private readonly GetRuleSetsUseCase _getRuleSets;
    private readonly IWesternAstroCalculationEngine _engine;
    private readonly IRuleSetCatalog _ruleSetCatalog;
    private readonly IUserRuleSetStore _userRuleSetStore;
    private readonly ExportPdfReportUseCase _exportPdf;
    private readonly IReadingReportPreviewer _previewer;
    private readonly PolishReadingTextUseCase _polishText;
    private readonly InitializeCustomerStoreUseCase _initializeCustomerStore;
    private readonly SearchCustomersUseCase _searchCustomers;
    private readonly CreateCustomerUseCase _createCustomer;
    private readonly DeleteCustomerUseCase _deleteCustomer;
    private readonly FortuneKit.Presentation.Services.IConfirmationDialog _confirmationDialog;
    private readonly CreateReadingSessionUseCase _createReadingSession;
    private readonly ListReadingSessionsUseCase _listReadingSessions;
    private readonly InitializePracticeStoreUseCase _initializePractice;
    private readonly CreateAppointmentUseCase _createAppointment;
    private readonly ListAppointmentsUseCase _listAppointments;
    private readonly GetRevenueSummaryUseCase _getRevenue;
    private readonly GetMonthlyRevenueUseCase _getMonthlyRevenue;

    /// <summary>
    /// Backing field for LastChart; write through the property so the chart also reaches the
    /// presenter and child view models.
    /// </summary>
    private NatalChart? _lastChart;
    /// <summary>
    /// Backing field for LastCompatibilityChart, whose setter also rebuilds CompatibilityPresenter.
    /// </summary>
    private NatalChart? _lastCompatibilityChart;
    private NatalChart? _lastCompatibilityChartA;
    private NatalChart? _lastCompatibilityChartB;

    private bool _isSyncingNav;

    /// <summary>
    /// Takes the services App.ConfigureServices registers, fills the lists, builds the child view
    /// models, loads the user rule set, customers and appointments, and finally lets the base read
    /// the licence and open the first screen.
    /// </summary>
    public ShellViewModel(
        ExecuteReadingUseCase executeReading,
        GetRuleSetsUseCase getRuleSets,
        IWesternAstroCalculationEngine engine,
        IRuleSetCatalog ruleSetCatalog,
        IUserRuleSetStore userRuleSetStore,
        ExportPdfReportUseCase exportPdf,
        IReadingReportPreviewer previewer,
        PolishReadingTextUseCase polishText,
        InitializeCustomerStoreUseCase initializeCustomerStore,
        SearchCustomersUseCase searchCustomers,
        CreateCustomerUseCase createCustomer,
        DeleteCustomerUseCase deleteCustomer,
        IConfirmationDialog confirmationDialog,
        CreateReadingSessionUseCase createReadingSession,
        ListReadingSessionsUseCase listReadingSessions,
        InitializePracticeStoreUseCase initializePractice,
        CreateAppointmentUseCase createAppointment,
        ListAppointmentsUseCase listAppointments,
        GetRevenueSummaryUseCase getRevenue,
        GetMonthlyRevenueUseCase getMonthlyRevenue,
        ICockpitNoteStore cockpitNoteStore,
        ILifeMapPdfExporter lifeMapPdfExporter,
        IThemeDetailPdfExporter themeDetailPdfExporter,
        ISaveLocationPicker saveLocationPicker,
        IAppStateStore appState,
        IPractitionerProfileStore profileStore,
        GetLicenseStatusUseCase licenseStatus,
        ActivateLicenseUseCase activateLicense,
        CreateManualActivationRequestUseCase createActivationRequest,
        RunFirstDiagnosticsUseCase runDiagnostics,
        GetStartupRouteUseCase startupRoute,
        AskAiAssistantUseCase askAssistant,
        GenerateSocialPostUseCase generateSocialPost,
        IReportLayoutStore reportLayoutStore,
        IMailTemplateStore mailTemplateStore,
        IMailReadingPdfExporter mailReadingPdfExporter,
        CreateBackupUseCase createBackup,
        RestoreBackupUseCase restoreBackup)
        : base(licenseStatus, activateLicense, createActivationRequest, runDiagnostics, startupRoute,
            askAssistant, generateSocialPost, profileStore, appState, saveLocationPicker, createBackup, restoreBackup)
    {
        _executeReading = executeReading;
        _getRuleSets = getRuleSets;
        _engine = engine;
        _ruleSetCatalog = ruleSetCatalog;
        _userRuleSetStore = userRuleSetStore;
        _exportPdf = exportPdf;
        _previewer = previewer;
        _polishText = polishText;
        _initializeCustomerStore = initializeCustomerStore;
        _searchCustomers = searchCustomers;
        _createCustomer = createCustomer;
        _deleteCustomer = deleteCustomer;
        _confirmationDialog = confirmationDialog;
        _createReadingSession = createReadingSession;
        _listReadingSessions = listReadingSessions;
        _initializePractice = initializePractice;
        _createAppointment = createAppointment;
        _listAppointments = listAppointments;
        _getRevenue = getRevenue;
        _getMonthlyRevenue = getMonthlyRevenue;
        _readingSubjectKey = "";

        NavItems = [];
        Customers = [];
        RuleSets = [];
        RuleSetComparisonRows = [];
        Appointments = [];
        GroupMembers = [];
        GroupPairs = [];
        MonthlyRevenue = [];
        BirthdayAlerts = [];
        ReadingHistory = [];
        BatchResults = [];
        BirthPlaceOptions = BirthPlaceGazetteer.Names;
        Prefectures = BirthPlaceGazetteer.Prefectures;
        // The labels GenderLabel writes and ResolveGender reads.
        GenderOptions = ["男", "女", "不明"];
        MasterRows = MasterCatalog.BuildMasterRows();
        GlossaryRows = MasterCatalog.Glossary;
        UserZodiacOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.Zodiac);
        UserHouseOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.House);
        UserAspectOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.Aspect);
        UserMinorAspectOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.MinorAspect);

        ReportStudio = new ReportStudioViewModel(reportLayoutStore);
        MailReadingPack = new MailReadingPackViewModel(executeReading, mailTemplateStore, mailReadingPdfExporter, profileStore, saveLocationPicker, appState);
        Cockpit = new LiveCockpitViewModel(cockpitNoteStore, confirmationDialog);
        // The themes offered at intake are the cockpit's theme filters.
        ReadingThemeOptions = Cockpit.ThemeLabels;
        ThemeLifeMap = new ThemeLifeMapViewModel(engine, lifeMapPdfExporter, saveLocationPicker, appState);
        ThemeLifeMap.NavigateToThemeDetailRequested += ShowThemeDetailForYear;
        ThemeWealth = new ThemeDetailViewModel(engine, ThemeKind.Wealth, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeHealth = new ThemeDetailViewModel(engine, ThemeKind.Health, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeRelationship = new ThemeDetailViewModel(engine, ThemeKind.Relationship, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeCareer = new ThemeDetailViewModel(engine, ThemeKind.Career, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeMoving = new ThemeDetailViewModel(engine, ThemeKind.Moving, themeDetailPdfExporter, saveLocationPicker, appState);

        LoadUserRuleSet();
        LoadCustomers();
        LoadPractice();
        InitializeShell();
    }

    // ---------- Observable state ----------

    [ObservableProperty] public partial CustomerListItem? SelectedCustomer { get; set; }
    [ObservableProperty] public partial CustomerListItem? SelectedCompatibilityCustomerB { get; set; }

    /// <summary>
    /// Intake values stay as raw text until parsed; ApplyTrialRestrictions, for example, reads the
    /// birth date through TryParseDate.
    /// </summary>
    [ObservableProperty] public partial string IntakeDisplayName { get; set; } = "";
    [ObservableProperty] public partial string IntakeBirthDateText { get; set; } = "";
    [ObservableProperty] public partial string IntakeBirthTimeText { get; set; } = "";
    [ObservableProperty] public partial bool IntakeTimeKnown { get; set; } = true;
    [ObservableProperty] public partial string IntakeGenderText { get; set; } = "";
    [ObservableProperty] public partial string IntakeThemeText { get; set; } = "総合鑑定";
    [ObservableProperty] public partial string IntakeLocationName { get; set; } = "";
    [ObservableProperty] public partial string IntakeLatitudeText { get; set; } = "";
    [ObservableProperty] public partial string IntakeLongitudeText { get; set; } = "";
    [ObservableProperty] public partial string IntakeTimeZoneId { get; set; } = "";

    /// <summary>
    /// The screen shown, checked against the lock and AppScreenPolicy when it changes; null
    /// SelectedRuleSetId means the standard rule set.
    /// </summary>
    [ObservableProperty] public partial AppScreen SelectedScreen { get; set; }
    [ObservableProperty] public partial string? SelectedRuleSetId { get; set; }

    [ObservableProperty] public partial string? SelectedBirthPlace { get; set; }
    [ObservableProperty] public partial ObservableCollection<string> CityOptions { get; set; } = [];
    [ObservableProperty] public partial string? SelectedPrefecture { get; set; }
    [ObservableProperty] public partial string? SelectedCity { get; set; }

    [ObservableProperty] public partial string PreviewText { get; set; } = "鑑定を実行すると、ここに鑑定文が表示されます。";

    // Operator's editable reading body.
    [ObservableProperty] public partial string? ReadingEditorText { get; set; }

    /// <summary>
    /// Rebuilt by RefreshPresenter each time LastChart actually changes.
    /// </summary>
    [ObservableProperty] public partial WesternChartPresenter? Presenter { get; set; }
    [ObservableProperty] public partial WesternChartPresenter? CompatibilityPresenter { get; set; }
    [ObservableProperty] public partial NavItem? SelectedNavItem { get; set; }

    // Appointment book inputs.
    [ObservableProperty] public partial string NewAppointmentName { get; set; } = "";
    [ObservableProperty] public partial string NewAppointmentDate { get; set; } = "";
    [ObservableProperty] public partial string NewAppointmentFee { get; set; } = "";
    [ObservableProperty] public partial string NewAppointmentTheme { get; set; } = "";
    [ObservableProperty] public partial string RevenueSummaryText { get; set; } = "売上集計はまだありません。";

    // Group compatibility results.
    [ObservableProperty] public partial string GroupSummary { get; set; } = "メンバーを2名以上選んで、グループ相性を計算してください。";
    [ObservableProperty] public partial string ReadingHistoryStatus { get; set; } = "鑑定履歴はまだありません。鑑定を実行すると件数がここに表示されます。";
    [ObservableProperty] public partial string BatchCsvPath { get; set; } = "";
    [ObservableProperty] public partial string BatchStatus { get; set; } = "一括鑑定はまだ実行していません。";

    // Workflow extensions (birthday alerts, JSON round-trip, history,
    // batch, follow-up draft).
    [ObservableProperty] public partial string AlertSummary { get; set; } = "誕生日アラートはまだ作成していません。";
    [ObservableProperty] public partial string MailDraftText { get; set; } = "";
    [ObservableProperty] public partial string JsonExportStatus { get; set; } = "";
    [ObservableProperty] public partial string CompatibilitySummary { get; set; } = "相性はまだ計算していません。";
    [ObservableProperty] public partial CompatibilityReport? LastCompatibility { get; set; }

    // Solar return
    [ObservableProperty] public partial string SolarReturnYearText { get; set; } = "2026";
    [ObservableProperty] public partial SolarReturnReport? LastSolarReturn { get; set; }

    // Lunar return
    [ObservableProperty] public partial string LunarReturnYearText { get; set; } = "2026";
    [ObservableProperty] public partial string LunarReturnMonthText { get; set; } = "1";
    /// <summary>
    /// Lunar return, harmonic and relocation results all reuse the SolarReturnReport type. Their
    /// year, month and number inputs are held as text.
    /// </summary>
    [ObservableProperty] public partial SolarReturnReport? LastLunarReturn { get; set; }

    // Harmonics
    [ObservableProperty] public partial string HarmonicNumberText { get; set; } = "5";
    [ObservableProperty] public partial SolarReturnReport? LastHarmonic { get; set; }

    // Relocation
    [ObservableProperty] public partial string RelocationLatitudeText { get; set; } = "";
    [ObservableProperty] public partial string RelocationLongitudeText { get; set; } = "";
    [ObservableProperty] public partial string RelocationNameText { get; set; } = "";
    [ObservableProperty] public partial SolarReturnReport? LastRelocation { get; set; }

    /// <summary>
    /// Get-only, so views stay bound to one instance; ApplyTrialRestrictions clears and refills it
    /// in place rather than replacing it.
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; }
    public ObservableCollection<CustomerListItem> Customers { get; }
    /// <summary>
    /// Filled by ApplyTrialRestrictions; SelectedRuleSetName looks up the display name of the
    /// selected rule set here.
    /// </summary>
    public ObservableCollection<RuleSetViewItem> RuleSets { get; }

    // Normal edition keeps the full list; the trial edition uses TrialNavItems.
    private IReadOnlyList<NavItem> EditionNavItems { get; set; } =
        new[]
        {
            new NavItem(AppScreen.IntakeExecution, "鑑定実行", "顧客と計算条件"),
            new NavItem(AppScreen.ChartWorkbench, "ホロスコープ", "12ハウス・アスペクト一覧"),
            // 年齢別意味・アスペクト象徴・ハウス・時期別プロセス（講義テーママップ）
            new NavItem(AppScreen.ThemeLifeMap, "テーマ：年齢別意味", "ステージ読み・象徴・時期別プロセス"),
            new NavItem(AppScreen.ThemeWealth, "テーマ：金運", "収入構造・受給力・時期別の見立て"),
            new NavItem(AppScreen.ThemeHealth, "テーマ：健康", "バイタリティ・不調・過ごし方"),
            new NavItem(AppScreen.ThemeRelationship, "テーマ：恋愛・関係性", "縁・関係性のリズム・伸ばし方"),
            new NavItem(AppScreen.ThemeCareer, "テーマ：適職", "向く活動・伸ばし方・受け取る力"),
            new NavItem(AppScreen.ThemeMoving, "テーマ：引越し", "引越しと環境変化の傾向"),
            new NavItem(AppScreen.ReadingTextEditor, "鑑定文生成", "テンプレート起点の編集"),
            new NavItem(AppScreen.Compatibility, "相性鑑定", ""),
            new NavItem(AppScreen.Compatibility, "グループ分析", ""),
            new NavItem(AppScreen.FortuneCycles, "年運盤", ""),
            new NavItem(AppScreen.FortuneCycles, "月運盤", ""),
            new NavItem(AppScreen.ChartWorkbench, "ハーモニック", ""),
            new NavItem(AppScreen.ChartWorkbench, "導出チャート", ""),
            new NavItem(AppScreen.CustomerManagement, "顧客管理", "登録・検索・履歴・鑑定履歴"),
            new NavItem(AppScreen.Practice, "予約・収益", "日程・セッション・収益"),
            new NavItem(AppScreen.CustomerManagement, "誕生日アラート", "管理顧客の誕生日"),
            new NavItem(AppScreen.SocialPost, "フック生成", "季節・星書き換え"),
            new NavItem(AppScreen.Practice, "鑑定履歴ブラウザ", "一括鑑定・絞り込み")
        };

    /// <summary>
    /// Expression-bodied, so every read builds a new four-item array. It holds the only Settings
    /// entry, which the twenty-item edition list lacks.
    /// </summary>
    private static IReadOnlyList<NavItem> TrialNavItems => new[]
    {
        new NavItem(AppScreen.IntakeExecution, "鑑定実行", ""),

        new NavItem(AppScreen.ChartWorkbench, "ホロスコープ", ""),

        new NavItem(AppScreen.ReadingTextEditor, "鑑定文", ""),

        new NavItem(AppScreen.Settings, "設定", "")
    };
    public ObservableCollection<RuleSetComparisonRow> RuleSetComparisonRows { get; }
    public ObservableCollection<AppointmentDto> Appointments { get; }
    public ObservableCollection<SelectableMember> GroupMembers { get; }
    public ObservableCollection<GroupPairRow> GroupPairs { get; }
    public ObservableCollection<MonthlyRevenueDto> MonthlyRevenue { get; }
    public ObservableCollection<CustomerAlert> BirthdayAlerts { get; }
    public ObservableCollection<ReadingHistoryRow> ReadingHistory { get; }
    public ObservableCollection<BatchReadingRow> BatchResults { get; }
    public IReadOnlyList<string> BirthPlaceOptions { get; }
    public IReadOnlyList<string> Prefectures { get; }
    public IReadOnlyList<string> GenderOptions { get; }
    public IReadOnlyList<string> ReadingThemeOptions { get; }
    public IReadOnlyList<MasterRow> MasterRows { get; }
    public IReadOnlyList<GlossaryEntry> GlossaryRows { get; }
    public IReadOnlyList<string> UserZodiacOptions { get; }
    public IReadOnlyList<string> UserHouseOptions { get; }
    public IReadOnlyList<string> UserAspectOptions { get; }
    public IReadOnlyList<string> UserMinorAspectOptions { get; }

    /// <summary>
    /// Current choices for a user-defined rule set, each drawn from the matching User...Options
    /// list above.
    /// </summary>
    [ObservableProperty] public partial string UserZodiac { get; set; } = "";
    [ObservableProperty] public partial string UserHouse { get; set; } = "";
    [ObservableProperty] public partial string UserAspect { get; set; } = "";
    [ObservableProperty] public partial string UserMinorAspect { get; set; } = "";
    [ObservableProperty] public partial string UserRuleSetStatus { get; set; } = "";

    /// <summary>
    /// Setting this property is how a calculated chart reaches the rest of the shell.
    /// </summary>
    public NatalChart? LastChart
    {
        get => _lastChart;
        private set
        {
            // SetProperty returns false when the value equals the current one, so assigning the
            // same chart twice skips the whole fan-out.
            if (!SetProperty(ref _lastChart, value)) return;
            // The presenter is refreshed before the child view models are told. A null chart is
            // passed on to them as well.
            RefreshPresenter();
            LibraryViewer.SetChart(value);
            ThemeLifeMap.SetChart(value);
            ThemeWealth.SetChart(value);
            ThemeHealth.SetChart(value);
            ThemeRelationship.SetChart(value);
            ThemeCareer.SetChart(value);
            ThemeMoving.SetChart(value);
        }
    }

    /// <summary>
    /// Kept apart from LastChart, so showing a compatibility chart never replaces the main chart or
    /// the theme screens.
    /// </summary>
    public NatalChart? LastCompatibilityChart
    {
        get => _lastCompatibilityChart;
        private set
        {
            if (!SetProperty(ref _lastCompatibilityChart, value)) return;
            // Null clears the presenter. Otherwise the presenter is always built with
            // Gender.Unknown, whatever customer the chart came from.
            CompatibilityPresenter = value is null
                ? null
                : new WesternChartPresenter(value, FortuneKit.Domain.Gender.Unknown);
        }
    }

    /// <summary>
    /// Falls back to "標準" when the list is empty or holds no rule set with the selected id.
    /// </summary>
    public string SelectedRuleSetName =>
        RuleSets.FirstOrDefault(r => r.RuleSetId == SelectedRuleSetId)?.DisplayName ?? "標準";

    // ---------- Trial edition restrictions ----------

    public override string ProductName => WesternAstroPro.Presentation.Navigation.AppEdition.Kind == FortuneEditionKind.Premium
        ? (IsTrial ? "西洋占星術プロプレミアム鑑定ソフト 体験版" : "西洋占星術プロプレミアム鑑定ソフト")
        : (IsTrial ? "西洋占星術鑑定ソフト 体験版" : "西洋占星術プロ鑑定ソフト");

    /// <summary>
    /// Reads the static edition setting, so it does not depend on activation or trial state.
    /// </summary>
    public bool IsPremiumEdition => WesternAstroPro.Presentation.Navigation.AppEdition.IsPremium;

    /// <summary>
    /// The non-premium path returns the base list as it is. The premium path builds a new array on
    /// each read, keeping the base order and adding the two premium ids last, so three base themes
    /// become five.
    /// </summary>
    public IReadOnlyList<FortuneKit.Application.Operations.ReportDesignThemeInfo> PdfDesignThemeOptions
    {
        get
        {
            if (!WesternAstroPro.Presentation.Navigation.AppEdition.IsPremium) return DesignThemeOptions;
            // Premium only: two exclusive themes appended after the standard ones.
            return DesignThemeOptions
                .Concat(new[]
                {
                    new FortuneKit.Application.Operations.ReportDesignThemeInfo(WesternAstroProPremiumDesignThemeCatalog.SeizaKonId, WesternAstroProPremiumDesignThemeCatalog.SeizaKonDisplayName),
                    new FortuneKit.Application.Operations.ReportDesignThemeInfo(WesternAstroProPremiumDesignThemeCatalog.KinariKinId, WesternAstroProPremiumDesignThemeCatalog.KinariKinDisplayName)
                })
                .ToArray();
        }
    }

    /// <summary>
    /// The leading blank lines and rule line make this text stand as its own block when appended
    /// after a reading body.
    /// </summary>
    private const string TrialTextFooterNotice = "\n\n────────\n※体験版では、ホロスコープと鑑定文の閲覧までをお試しいただけます。PDF鑑定書・運勢サイクル・相性鑑定・年運盤/月運盤・顧客管理は製品版の機能です。";
    /// <summary>
    /// Get-only auto property with no initializer, so it can only receive a value during
    /// construction.
    /// </summary>
    public ReportStudioViewModel ReportStudio
    {
        get;
    }

    /// <summary>
    /// Created with the shell and kept for its lifetime. LibraryViewer and the theme view models
    /// below get every LastChart change.
    /// </summary>
    public LibraryViewerViewModel LibraryViewer
    {
        get;
    } = new LibraryViewerViewModel();

    public LiveCockpitViewModel Cockpit
    {
        get;
    }

    public MailReadingPackViewModel MailReadingPack
    {
        get;
    }

    public PresentationModeViewModel Presentation
    {
        get;
    } = new PresentationModeViewModel();
    public ThemeLifeMapViewModel ThemeLifeMap
    {
        get;
    }
    // テーマ別・詳細鑑定
    public ThemeDetailViewModel ThemeWealth
    {
        get;
    }
    public ThemeDetailViewModel ThemeHealth
    {
        get;
    }
    public ThemeDetailViewModel ThemeRelationship
    {
        get;
    }
    public ThemeDetailViewModel ThemeCareer
    {
        get;
    }
    public ThemeDetailViewModel ThemeMoving
    {
        get;
    }

    // ---------- FortuneShellViewModelBase contract ----------

    // Documents/<folder> per-workspace root.
    protected override string DocumentsFolderName => "WesternAstroPro";

    /// <summary>
    /// Fallback profile taken from the branding class for the base class to use.
    /// </summary>
    protected override PractitionerProfile DefaultProfile => WesternAstroBranding.DefaultProfile;

    public override string AssistantIntroText =>
        "アプリの使い方や、西洋占星術の用語、表示中のチャートについてお答えします。" +
        "回答はこのPC内のAIが生成し、外部送信はありません。" +
        "占いの最終的な判断は鑑定結果（計算）が正です。";

    public override string AssistantInputPlaceholder => "質問を入力（例：アスペクトって何？／PDFの保存先を変えたい）";

    /// <summary>
    /// Tells the base class the app may run unactivated in trial mode, instead of requiring
    /// activation first.
    /// </summary>
    protected override bool AllowTrialUsage => true;

    // The offline AI assistant unlocks with activation.
    protected override bool IsAiEnabledForUser => IsActivated;

    /// <summary>
    /// Computed from IsTrial with no notification of its own, so ApplyTrialRestrictions raises its
    /// change by hand.
    /// </summary>
    public bool IsTrialEdition => IsTrial;

    /// <summary>
    /// Appends the shared trial input range text from the licensing policy to the fixed notice.
    /// </summary>
    public string TrialNotice =>
        "体験版：命式と鑑定文の閲覧のみご利用いただけます。PDF出力・相性鑑定・顧客管理・保存・AIアシスタントは製品版の機能です。"
        + FortuneKit.Licensing.TrialInputPolicy.RangeNotice;

    protected override void NavigateToActivation()
    {
        SelectedScreen = AppScreen.ManualActivation;
    }

    protected override void NavigateToDashboard()
    {
        // Trial users go to the intake screen, which is the first entry of the trial navigation
        // list.
        SelectedScreen = IsTrial ? AppScreen.IntakeExecution : AppScreen.Dashboard;
    }

    protected override void NavigateToDiagnostics()
    {
        SelectedScreen = AppScreen.FirstRunDiagnostics;
    }

    /// <summary>
    /// In the trial build only the trial nav items and the standard rule set
    /// are offered, and the birth date is kept inside the trial input window.
    /// </summary>
    private void ApplyTrialRestrictions()
    {
        // IsTrial is read once, so the navigation, rule set and date steps below all use the same
        // value.
        var trial = IsTrial;
        // Cleared and refilled rather than reassigned, because NavItems has no setter and views
        // hold this instance.
        NavItems.Clear();
        foreach (var item in trial ? TrialNavItems : EditionNavItems)
            NavItems.Add(item);

        var descriptors = _getRuleSets.Execute();
        // Rule sets are reloaded from the use case on every call, so a later switch to the full
        // edition gets the whole list back.
        if (trial)
        {
            // The trial edition only runs the standard rule set.
            descriptors = descriptors.Where(x => x.RuleSetId == "WESTERN_STANDARD").ToArray();
        }
        RuleSets.Clear();
        foreach (var d in descriptors)
            RuleSets.Add(new RuleSetViewItem(d.RuleSetId, d.DisplayName, d.Description, d.Editable));
        // Keeps the selection valid after filtering. For example, a custom rule set selected
        // before the trial filter leaves only WESTERN_STANDARD, so the selection moves to it. An
        // empty list leaves the selection as it is.
        if (RuleSets.Count > 0 && !RuleSets.Any(r => r.RuleSetId == SelectedRuleSetId))
            SelectedRuleSetId = RuleSets[0].RuleSetId;

        // Both an unparsable birth date and a parsed date outside the window lead to the reset
        // below.
        if (trial)
        {
            // A birth date outside the trial input window is reset to its
            // default date.
            if (!TryParseDate(IntakeBirthDateText, out var trialDate) ||
                !FortuneKit.Licensing.TrialInputPolicy.IsAllowed(trialDate))
            {
                // In a custom date format the "/" is replaced by the current culture's date
                // separator, so the text may not literally contain slashes.
                IntakeBirthDateText = FortuneKit.Licensing.TrialInputPolicy.DefaultDate.ToString("yyyy/MM/dd");
            }
        }

        // Both notices are computed properties, so views only re-read them when these events are
        // raised.
        OnPropertyChanged(nameof(IsTrialEdition));
        OnPropertyChanged(nameof(TrialNotice));
    }

    /// <summary>
    /// Runs the full rebuild on every activation change, so the navigation and rule sets follow a
    /// move into or out of trial mode.
    /// </summary>
    protected override void OnActivationStateChanged() => ApplyTrialRestrictions();

    // A restore replaces the database, so the customer and appointment lists are read again.
    protected override void OnBackupRestored()
    {
        LoadCustomers();
        LoadPractice();
    }

    /// <summary>
    /// Preview flags are generated observable properties like the others, so the views can bind to
    /// them.
    /// </summary>
    [ObservableProperty] public partial bool IsPreviewBusy { get; set; }
    [ObservableProperty] public partial string PreviewStatus { get; set; } = "";

    /// <summary>
    /// Plain fields rather than observable properties, so changing them raises no PropertyChanged.
    /// </summary>
    private string? _previewKind;
    private string _readingSubjectKey;
}
