/*
 * Enumerations for device values: power source and discrete input mode, both cast from raw
 * registers, and a status word whose bits combine as flags.
 */
using System;
using System.Xml.Serialization;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public enum InputPowerType
    {
        Unknown,
        External,
        Usb
    }

    public enum DiscreteInChannelType
    {
        Simple,
        Counter
    }

    [Flags]
    public enum SKZStatus : ushort
    {
        Clear = 0x0000,
        IsDoorOpen = 0x0001,
        V220IsAvailable = 0x0002,
        IsInPowerSaveMode = 0x0004
    }
}
