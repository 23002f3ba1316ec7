/*
 * Maps true to Collapsed, and anything else, including null or non-boolean values, to Visible.
 * ConvertBack reports true for any Visibility other than Visible.
 */
using System.Windows;
using System.Windows.Data;

namespace zensaRix.Services;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is Visibility visibility && visibility != Visibility.Visible;
}
