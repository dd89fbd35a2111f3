/*
 * Maps a bound value to Visible or Collapsed for one-way WPF bindings; ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RadZen.MediaSCU.UI.Converters
{
    public class EmptyToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, and values whose text is empty, collapse. A value of 0 gives "0" and stays
            // visible.
            if (string.IsNullOrEmpty(value?.ToString()))
            {
                return Visibility.Collapsed;    
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
