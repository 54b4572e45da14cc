using System;

namespace Telmevio.SdzV3.Configuration.Domain
{
    /// <summary>
    /// Состояния GPRS, CSD и Ethernet (установлен бит - соединение есть)
    /// </summary>
    [Flags]
    public enum NetworkTypes : ushort
    {
        None = 0,
        Gprs = 0x0001,
        Csd = 0x0002,
        Ethernet = 0x0004
    }
}
