/*
 * Maps a bool to Visibility: true shows the element, and false collapses it unless the parameter
 * is "Hidden", which keeps its layout space. Non-bool values and ConvertBack give null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telmevio.Mitano.Configuration.View
{
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool hide = true;
            if (parameter is string parameterString)
            {
                hide = !parameterString.Equals("Hidden");
            }
            if (value is bool val)
            {
                return val ? Visibility.Visible : hide ? Visibility.Collapsed : Visibility.Hidden;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
