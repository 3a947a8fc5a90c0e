/*
 * Loads the customers screen markup; the view has no logic of its own.
 */
using System.Windows.Controls;

namespace WesternAstroPro.Desktop.Views;

public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
    }
}
