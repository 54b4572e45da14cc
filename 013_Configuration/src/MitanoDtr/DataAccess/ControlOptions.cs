using System;

namespace Telmevio.MitanoDtr.Configuration.DataAccess
{
    [Flags]
    public enum ControlOptions : uint
    {
        SupplyVoltageControled = 0x01
        , SupplyPresenceControled = 0x02
        , CaseOpeningControled = 0x04

        , SoundAlertWhenArmDisarm = 0x08
        , SoundAlertLowBatteryLvl = 0x10
        , SoundAlertAlarm220V = 0x20
        , SoundAlertTamper = 0x40
        , SoundAlertWhenNoConnection = 0x80
    }
}
