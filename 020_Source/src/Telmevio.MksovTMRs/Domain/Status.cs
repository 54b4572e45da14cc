/*
 * Bit flags that combine: 0x03 means IsDoorOpen plus V220IsAvailable.
 */
using System;

namespace Telmevio.MksovTMRs.Configuration.Domain
{
    [Flags]
    public enum Status : ushort
    {
        Clear = 0x00,
        IsDoorOpen = 0x01,
        V220IsAvailable = 0x02,
        IsInPowerSaveMode = 0x04
    }
}
