/*
 * Byte codes for what a key does; ArmAndDisarm (6) equals Arm | Disarm numerically.
 */
namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public enum KeyFunctions : byte
    {
        NotUsed = 0
        , Arm = 2
        , Disarm = 4
        , ArmAndDisarm = 6
        , DisarmUnderPressure = 8
        , RapidResponseTeamComing = 10
    }
}
