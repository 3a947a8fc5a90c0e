/*
 * Stand-in for the WPF-UI library (lepoco/wpfui), which no registry here serves. It offers only
 * what the program uses: the two resource dictionaries App.xaml merges, the FluentWindow base of
 * the main window, and the accent-colour call App makes at start. The theme dictionary holds a
 * plain light or dark palette; the accent call puts the accent colour and brushes into the
 * application's resources under the keys WPF-UI uses.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

    public static class ApplicationAccentColorManager
    {
        /// <summary>Puts the accent colour and its brushes into the application's resources.</summary>
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool systemGlassColor = false, bool systemAccentColor = false)
        {
            var resources = Application.Current?.Resources;
            if (resources is null) return;
            resources["SystemAccentColor"] = systemAccent;
            resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(systemAccent);
            resources["AccentTextFillColorPrimaryBrush"] = new SolidColorBrush(applicationTheme == ApplicationTheme.Dark ? Colors.White : systemAccent);
        }
    }
}

namespace Wpf.Ui.Markup
{
    using Wpf.Ui.Appearance;

    /// <summary>The light or dark base palette.</summary>
    public class ThemesDictionary : ResourceDictionary
    {
        private ApplicationTheme _theme;

        public ApplicationTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                var dark = value == ApplicationTheme.Dark;
                this["ApplicationBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
                this["TextFillColorPrimaryBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x1B, 0x1B, 0x1B));
                this["TextFillColorSecondaryBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0xC5, 0xC5, 0xC5) : Color.FromRgb(0x5F, 0x5F, 0x5F));
            }
        }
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
