/*
 * Loads the fortune cycles markup; the view has no logic of its own.
 */
using System.Windows.Controls;

namespace WesternAstroPro.Desktop.Views;

public partial class FortuneCyclesView : UserControl
{
    public FortuneCyclesView()
    {
        InitializeComponent();
    }
}
