namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    /// <summary>
    /// Типы зон.
    /// </summary>
    public enum SensorType
    {
        First = 1
        , Alarm = 0x01
        , Fire = 0x02
        , GuardZone = 0x03
        , GuardPerimeter = 0x04
        , GuardVolume = 0x05
        , GuardEntranceArea = 0x06
        , FirePcn = 0x07
        , Last = 7
    }
}
