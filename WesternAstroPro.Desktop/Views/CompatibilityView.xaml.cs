/*
 * Loads the compatibility markup and exposes clamped tab selection for MainWindow's remembered
 * tab.
 */
using System.Windows.Controls;

namespace WesternAstroPro.Desktop.Views;

public partial class CompatibilityView : UserControl
{
    public CompatibilityView()
    {
        InitializeComponent();
    }

    public void SelectTab(int index) => CompatTabs.SelectedIndex = Math.Clamp(index, 0, CompatTabs.Items.Count - 1);
}
