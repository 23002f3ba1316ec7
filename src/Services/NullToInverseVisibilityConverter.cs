/*
 * Shows an element only when the bound value is null and collapses it otherwise; converting back
 * is not supported and throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace zensaRix.Services;

public sealed class NullToInverseVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
