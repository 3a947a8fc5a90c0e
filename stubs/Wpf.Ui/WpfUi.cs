/*
 * Stand-in for the WPF-UI library (lepoco/wpfui), which no registry here serves. It offers only
 * what the program uses: the two resource dictionaries App.xaml merges, the FluentWindow base of
 * the main window, and the accent-colour call App makes at start. The theme dictionary holds the
 * window background of the light theme, the only one the program asks for; the accent call puts
 * the accent colour and its brush into the application's resources under the keys WPF-UI uses.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Light }

    public static class ApplicationAccentColorManager
    {
        /// <summary>Puts the accent colour and its brush into the application's resources.</summary>
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme, bool systemGlassColor, bool systemAccentColor)
        {
            var resources = Application.Current?.Resources;
            if (resources is null) return;
            resources["SystemAccentColor"] = systemAccent;
            resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(systemAccent);
        }
    }
}

namespace Wpf.Ui.Markup
{
    using Wpf.Ui.Appearance;

    /// <summary>The light theme's window background.</summary>
    public class ThemesDictionary : ResourceDictionary
    {
        public ThemesDictionary() => this["ApplicationBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA));

        public ApplicationTheme Theme { get; set; }
    }

    /// <summary>The control styles; the plain WPF ones serve here.</summary>
    public class ControlsDictionary : ResourceDictionary
    {
    }
}

namespace Wpf.Ui.Controls
{
    /// <summary>The main window's base: a plain window on the theme's background.</summary>
    public class FluentWindow : Window
    {
        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        }
    }
}
