/*
 * Loads the library viewer markup; the view has no logic of its own.
 */
using System.Windows.Controls;

namespace WesternAstroPro.Desktop.Views;

public partial class LibraryViewerView : UserControl
{
    public LibraryViewerView()
    {
        InitializeComponent();
    }
}
