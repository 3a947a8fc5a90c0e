/*
 * Shows exactly one screen view at a time in PageHost. The screen comes from
 * ShellViewModel.SelectedScreen, and the window follows that property's change notifications.
 * Views are built on first request and cached per screen, so each keeps its state when the user
 * returns. The three tab fields remember the last tab requested through the Request methods, even
 * while another screen is showing. ShowScreen reapplies them whenever the matching view becomes
 * current.
 */
using System.ComponentModel;
using System.Windows;
using WesternAstroPro.Desktop.Views;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.ViewModels;
using Wpf.Ui.Controls;

namespace WesternAstroPro.Desktop;

public partial class MainWindow : FluentWindow
{
    private readonly ShellViewModel _viewModel;
    /// <summary>
    /// Starts at zero until a Request method sets it, so these views first open on their first tab.
    /// </summary>
    private int _chartTab;
    private int _practiceTab;
    private int _compatibilityTab;
    public static bool UsesNativeWpfUi => true;
    public static bool UsesResponsiveWpfLayout => true;

    /// <summary>
    /// Keyed by the screen after ResolveView merges screens, so merged screens share one view
    /// instance.
    /// </summary>
    private readonly Dictionary<AppScreen, FrameworkElement> _views = new();

    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        // The first screen is shown directly, because no change notification fires for the initial
        // value.
        ShowScreen(viewModel.SelectedScreen);
        // 画面の作業領域に収まるようウィンドウサイズを合わせる。
        FortuneKit.Wpf.ShellWindowHelpers.SizeToWorkArea(this);
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored; only a new SelectedScreen swaps the page.
        if (e.PropertyName == nameof(ShellViewModel.SelectedScreen))
            ShowScreen(_viewModel.SelectedScreen);
    }

    private void ShowScreen(AppScreen screen)
    {
        var view = ResolveView(screen);
        PageHost.Content = view;
        // Each view type applies its own tab rule. Views of other types keep whatever tab they
        // last had.
        if (view is ChartWorkbenchView chartView)
            chartView.SelectTabFor(screen, _chartTab);
        if (view is PracticeView practiceView)
            practiceView.SelectTab(_practiceTab);
        if (view is CompatibilityView compatView)
            compatView.SelectTab(_compatibilityTab);
        // The rule-set view chooses its tab from the screen alone, with no remembered index.
        if (view is RuleSetSettingsView ruleView)
            ruleView.SelectTabFor(screen);
    }

    public void RequestChartTab(int index)
    {
        // The index is stored before anything else. If the workbench is not current, it is applied
        // on the next ShowScreen. The view clamps out-of-range values.
        _chartTab = index;
        if (PageHost.Content is ChartWorkbenchView chartView)
            chartView.SelectTab(index);
    }

    public void RequestPracticeTab(int index)
    {
        _practiceTab = index;
        if (PageHost.Content is PracticeView practiceView)
            practiceView.SelectTab(index);
    }

    public void RequestCompatibilityTab(int index)
    {
        _compatibilityTab = index;
        if (PageHost.Content is CompatibilityView compatView)
            compatView.SelectTab(index);
    }

    private FrameworkElement ResolveView(AppScreen screen)
    {
        // タブとして統合された画面は統合先のビューへ写像する（天体詳細→ホロスコープ、マスタ→ルール設定）。
        var navigationScreen = screen switch
        {
            AppScreen.ChartDetails => AppScreen.ChartWorkbench,
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
            _ => screen
        };
        // Cached views are returned as is, so each view's constructor and XAML loading run only
        // once for the window's lifetime.
        if (_views.TryGetValue(navigationScreen, out var view))
            return view;
        // An unlisted screen gets a new DashboardView cached under its own key, separate from the
        // Dashboard entry.
        view = navigationScreen switch
        {
            AppScreen.FirstRunDiagnostics => new FirstRunView(),
            AppScreen.ManualActivation => new FortuneKit.Wpf.Views.ActivationView(),
            AppScreen.Dashboard => new DashboardView(),
            AppScreen.CustomerManagement => new CustomersView(),
            AppScreen.IntakeExecution => new IntakeView(),
            AppScreen.ChartWorkbench => new ChartWorkbenchView(),
            AppScreen.FortuneCycles => new FortuneCyclesView(),
            AppScreen.RuleSetComparison => new RuleSetComparisonView(),
            AppScreen.Compatibility => new CompatibilityView(),
            AppScreen.ReadingTextEditor => new ReadingTextEditorView(),
            AppScreen.PdfReport => new PdfReportView(),
            AppScreen.ReportStudio => new ReportStudioView(),
            AppScreen.LibraryViewer => new LibraryViewerView(),
            AppScreen.LiveCockpit => new LiveCockpitView(),
            AppScreen.MailReadingPack => new MailReadingPackView(),
            AppScreen.PresentationMode => new PresentationModeView(),
            AppScreen.ThemeLifeMap => new ThemeLifeMapView(),
            AppScreen.ThemeWealth => new ThemeWealthView(),
            AppScreen.ThemeHealth => new ThemeHealthView(),
            AppScreen.ThemeRelationship => new ThemeRelationshipView(),
            AppScreen.ThemeCareer => new ThemeCareerView(),
            AppScreen.ThemeMoving => new ThemeMovingView(),
            AppScreen.RuleSetSettings => new RuleSetSettingsView(),
            AppScreen.Practice => new PracticeView(),
            AppScreen.AiAssistant => new FortuneKit.Wpf.Views.AiAssistantView(),
            AppScreen.SocialPost => new FortuneKit.Wpf.Views.SocialPostView(),
            AppScreen.Settings => new SettingsView(),
            _ => new DashboardView()
        };
        _views[navigationScreen] = view;
        return view;
    }

    public void RenderToPng(string outputPath, double height = 920)
    {
        // The width is fixed at 1600; only the height can be chosen, 920 by default.
        FortuneKit.Wpf.ShellWindowHelpers.RenderToPng(this, outputPath, 1600, height);
    }
}
