using System;

namespace Telmevio.Kip.Configuration.Domain
{
    /// <summary>
    /// Состояние КИП в записи архива
    /// </summary>
    [Flags]
    public enum KipStatus : ushort
    {
        Clear = 0x0000,
        IsDoorOpen = 0x0001,
        V220IsAvailable = 0x0002,
        IsInPowerSaveMode = 0x0004
    }
}
