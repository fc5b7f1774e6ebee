/*
 * Maps a bool to WPF visibility the inverse way: true hides the element, and anything else, null
 * included, shows it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WorklistAssistant
{
    /// <summary>
    /// True gives Collapsed, false gives Visible.
    /// </summary>
    public class InvertBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back, Hidden and Collapsed both give true, while Visible or a value that
            // is not a Visibility gives false.
            return value is Visibility && (Visibility)value != Visibility.Visible;
        }
    }
}
