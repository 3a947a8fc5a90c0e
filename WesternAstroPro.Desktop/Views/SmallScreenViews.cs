/*
 * Code-behind for the app's screens, most of which only load their markup. The live dashboard runs
 * a one-second timer on the UI thread that calls the cockpit view model's Tick. The practice and
 * rule-set screens expose methods that select a tab.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.ViewModels;

namespace WesternAstroPro.Desktop.Views;

public partial class LiveCockpitView : UserControl
{
    private readonly DispatcherTimer _timer;
    public LiveCockpitView()
    {
        InitializeComponent();
        // DispatcherTimer raises Tick on the UI thread, so Cockpit.Tick can touch bound state
        // without marshalling.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // If the DataContext is not a ShellViewModel, the tick does nothing and no exception is
        // thrown.
        _timer.Tick += (_, _) => (DataContext as ShellViewModel)?.Cockpit.Tick();
        Loaded += (_, _) => _timer.Start();
        // Each unload stops the local timer and runs the cockpit's StopTimerCommand; a later
        // Loaded restarts only the local timer.
        Unloaded += (_, _) => { _timer.Stop(); (DataContext as ShellViewModel)?.Cockpit.StopTimerCommand.Execute(null); };
    }
}

public partial class MailReadingPackView : UserControl { public MailReadingPackView() => InitializeComponent(); }
public partial class PdfReportView : UserControl { public PdfReportView() => InitializeComponent(); }
public partial class PracticeView : UserControl
{
    public PracticeView() => InitializeComponent();
    /// <summary>
    /// The index is clamped into the valid range, so with 3 tabs, 7 becomes 2 and -1 becomes 0; at
    /// least one tab is needed, because Math.Clamp throws when the max is below the min.
    /// </summary>
    public void SelectTab(int index) => PracticeTabs.SelectedIndex = Math.Clamp(index, 0, PracticeTabs.Items.Count - 1);
}
public partial class PresentationModeView : UserControl { public PresentationModeView() => InitializeComponent(); }
public partial class ReadingTextEditorView : UserControl { public ReadingTextEditorView() => InitializeComponent(); }
public partial class ReportStudioView : UserControl { public ReportStudioView() => InitializeComponent(); }
public partial class RuleSetComparisonView : UserControl { public RuleSetComparisonView() => InitializeComponent(); }
public partial class RuleSetSettingsView : UserControl
{
    public RuleSetSettingsView() => InitializeComponent();
    /// <summary>
    /// MasterDataManagement opens the second tab; every other screen opens the first.
    /// </summary>
    public void SelectTabFor(AppScreen screen) => RuleSetTabs.SelectedIndex = screen == AppScreen.MasterDataManagement ? 1 : 0;
}
public partial class SettingsView : UserControl { public SettingsView() => InitializeComponent(); }
public partial class ThemeCareerView : UserControl { public ThemeCareerView() => InitializeComponent(); }
public partial class ThemeHealthView : UserControl { public ThemeHealthView() => InitializeComponent(); }
public partial class ThemeLifeMapView : UserControl { public ThemeLifeMapView() => InitializeComponent(); }
public partial class ThemeMovingView : UserControl { public ThemeMovingView() => InitializeComponent(); }
public partial class ThemeRelationshipView : UserControl { public ThemeRelationshipView() => InitializeComponent(); }
public partial class ThemeWealthView : UserControl { public ThemeWealthView() => InitializeComponent(); }
