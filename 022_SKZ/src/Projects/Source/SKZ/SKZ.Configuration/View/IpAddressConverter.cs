using System;
using System.Globalization;
using System.Net;
using System.Windows.Data;

namespace Telmevio.SKZ.Configuration.View
{
  /// <summary>
  /// IP-адрес в строку и обратно; неверная строка даёт null, который модель представления отклоняет с ошибкой
  /// </summary>
  public class IpAddressConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value == null ? "" : value.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      IPAddress address;
      var text = (value as string ?? "").Trim();
      return text.Split('.').Length == 4 && IPAddress.TryParse(text, out address) ? address : null;
    }
  }
}
