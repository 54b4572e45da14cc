/*
 * Named bit flags for a uint options word, one flag for each bit from 0 to 10. Because every value
 * is a distinct power of two, any mix of them can be stored together and tested bitwise.
 */
using System;

namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    [Flags]
    public enum ControlOptions : uint
    {
        SupplyVoltageControlled1 = 1 << 0,
        SupplyPresenceControlled = 1 << 1,
        CaseOpeningControlled = 1 << 2,
        SoundAlertWhenArmDisarm = 1 << 3,
        SoundAlertLowBatteryLvl1 = 1 << 4,
        SoundAlertAlarm220V = 1 << 5,
        SoundAlertTamper = 1 << 6,
        SoundAlertWhenNoConnection = 1 << 7,
        NotArmedIfAlarm220V = 1 << 8,
        /// <summary>
        /// The second supply-voltage flag sits at bit 9 rather than next to the first one at bit 0,
        /// so the bit position matters more than the order the members are listed in.
        /// </summary>
        SupplyVoltageControlled2 = 1 << 9,
        SoundAlertLowBatteryLvl2 = 1 << 10,
    }
}
