/*
 * Loads the intake screen markup; the view has no logic of its own.
 */
using System.Windows.Controls;

namespace WesternAstroPro.Desktop.Views;

public partial class IntakeView : UserControl
{
    public IntakeView()
    {
        InitializeComponent();
    }
}
