/*
 * Negates a bool in both directions for WPF bindings; any non-bool input, including null, becomes
 * false rather than true.
 */
using System.Globalization;
using System.Windows.Data;

namespace SalonManagement.Converters;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
}
