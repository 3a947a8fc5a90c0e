/*
 * Binding converter that hides an element for a boxed true and shows it for false, null or any
 * non-bool value; converting back always throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WesternAstroPro.Desktop.Converters;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
