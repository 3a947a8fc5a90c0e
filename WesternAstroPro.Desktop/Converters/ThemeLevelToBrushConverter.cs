/*
 * Picks one of four static brushes, so every chip with the same level reuses one brush instance.
 * Non-int values and ints outside 1 to 3 get the white Normal brush. Converting back always
 * throws, which limits the converter to one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace WesternAstroPro.Desktop.Converters;

/// <summary>
/// Maps a month theme level (0=normal, 1=rising, 2=strong, 3=adjust) to a chip background
/// brush. "Adjust" gets a warm tint, not a warning red.
/// </summary>
public sealed class ThemeLevelToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Normal = new(Color.FromRgb(255, 255, 255));
    private static readonly SolidColorBrush Rising = new(Color.FromRgb(238, 242, 255));
    private static readonly SolidColorBrush Strong = new(Color.FromRgb(199, 210, 254));
    private static readonly SolidColorBrush Adjust = new(Color.FromRgb(255, 243, 224));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int level ? level switch { 1 => Rising, 2 => Strong, 3 => Adjust, _ => Normal } : Normal;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
