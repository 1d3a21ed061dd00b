/*
 * WPF converter that maps a bool to Visibility, optionally inverted; a null or non-bool input
 * counts as false, so it gives Collapsed unless Invert is set.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SalonManagement.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool visible = value is bool b && b;
        if (Invert) visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Gives true only for Visible; Hidden and Collapsed both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}
