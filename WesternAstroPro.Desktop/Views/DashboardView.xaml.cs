/*
 * Loads the dashboard markup; the view has no logic of its own.
 */
using System.Windows.Controls;

namespace WesternAstroPro.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
