/*
 * Binding converter that hides an element when the bound value is true and shows it otherwise.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Norvato.Gestor.Converters
{
    public sealed class InverseBooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Null, false or any non-boolean value gives Visible.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is Visibility.Collapsed;
    }
}
