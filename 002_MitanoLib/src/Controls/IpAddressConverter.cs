using System;
using System.Globalization;
using System.Net;
using System.Windows.Data;

namespace Telmevio.Mitano.Configuration.View
{
    /// <summary>
    /// IP-адрес в текст и обратно; неверный текст даёт null, и модель представления показывает ошибку
    /// </summary>
    public class IpAddressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IPAddress address;
            return IPAddress.TryParse((string)value, out address) ? address : null;
        }
    }
}
