using System;
using System.Configuration;

namespace Telmevio.Mitano.Configuration.Updates
{
    /// <summary>
    /// Сервер обновлений прошивок: адрес из кода, если в параметрах программы (appSettings, ключ UpdateServer) не задан другой
    /// </summary>
    public static class UpdateServer
    {
        public static string Address(string codeAddress)
        {
            var server = ConfigurationManager.AppSettings["UpdateServer"];
            if (string.IsNullOrEmpty(server))
                return codeAddress;
            var path = codeAddress.IndexOf('/', codeAddress.IndexOf("://", StringComparison.Ordinal) + 3);
            return server.TrimEnd('/') + codeAddress.Substring(path);
        }
    }
}
