/*
 * Code-behind for the chart workbench tabs. MainWindow calls these methods to pick a tab, and the
 * chart details screen always lands on tab 1.
 */
using System.Windows.Controls;
using WesternAstroPro.Presentation.Navigation;

namespace WesternAstroPro.Desktop.Views;

public partial class ChartWorkbenchView : UserControl
{
    public ChartWorkbenchView()
    {
        InitializeComponent();
    }

    public void SelectTabFor(AppScreen screen, int requestedIndex)
    {
        // Clamping keeps any request in range: 7 with three tabs selects index 2. With no tabs,
        // Math.Clamp throws because the maximum falls below zero.
        ChartTabs.SelectedIndex = screen switch
        {
            AppScreen.ChartDetails => 1,
            _ => Math.Clamp(requestedIndex, 0, ChartTabs.Items.Count - 1)
        };
    }

    public void SelectTab(int index) => ChartTabs.SelectedIndex = Math.Clamp(index, 0, ChartTabs.Items.Count - 1);
}
