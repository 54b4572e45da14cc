/*
 * Bit flags, combined with bitwise OR, that switch on supply voltage, supply presence, case
 * opening and arm/disarm sound controls.
 */
using System;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    [Flags]
    public enum ControlOptions : uint
    {
        SupplyVoltageControled = 0x01,
        SupplyPresenceControled = 0x02,
        CaseOpeningControled = 0x04,     //Controled tamper
        SoundAlertWhenArmDisarm = 0x08
    }
}
