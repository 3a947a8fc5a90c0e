/*
 * Only a boxed int equal to zero yields Visible, so null, other numeric types such as long, and
 * nonzero counts all collapse. Converting back always throws, so it suits one-way bindings only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WesternAstroPro.Desktop.Converters;

/// <summary>
/// Shows a block only when the integer count is zero.
/// </summary>
public sealed class ZeroCountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int count && count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
