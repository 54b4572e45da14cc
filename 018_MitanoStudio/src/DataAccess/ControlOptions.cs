/*
 * Bit flags that combine by OR; for example 0x1 | 0x8 gives 0x9.
 */
namespace Telmevio.SKZV110.Configuration.DataAccess
{
    [System.Flags]
    public enum ControlOptions : uint
    {
        SupplyVoltageControled = 0x1,
        SupplyPresenceControled = 0x2,
        CaseOpeningControled = 0x4,
        SoundAlertWhenArmDisarm = 0x8
    }
}
