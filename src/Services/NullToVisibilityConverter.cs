/*
 * Shows an element only when the bound value is not null and collapses it for null; converting
 * back throws NotSupportedException.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace zensaRix.Services;

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
