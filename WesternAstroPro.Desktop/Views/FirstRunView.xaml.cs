/*
 * Loads the first-run screen markup; the view has no logic of its own.
 */
using System.Windows.Controls;

namespace WesternAstroPro.Desktop.Views;

public partial class FirstRunView : UserControl
{
    public FirstRunView()
    {
        InitializeComponent();
    }
}
