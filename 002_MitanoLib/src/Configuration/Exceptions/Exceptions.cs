using System;

namespace Telmevio.Mitano.Configuration.Exceptions
{
    /// <summary>
    /// Устройство перезагружается (после обновления прошивки): программа ждёт, пока оно ответит вновь
    /// </summary>
    public class RestartDeviceException : Exception
    {
        public RestartDeviceException() : base("Устройство перезагружается.") { }
    }

    /// <summary>
    /// Окно устройства закрыто пользователем
    /// </summary>
    public class CloseViewException : Exception
    {
        public CloseViewException() : base("Окно устройства закрыто.") { }
    }

    /// <summary>
    /// Устройство занято другим пользователем сервера
    /// </summary>
    public class DeviceBusyException : Exception
    {
        public DeviceBusyException(string message) : base(message) { }
    }
}
