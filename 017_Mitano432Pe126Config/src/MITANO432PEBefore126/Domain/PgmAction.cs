namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    public enum PgmAction : byte
    {
        CloseForPeriod = 0x01
        , OpenForPeriod = 0x02
        , DisarmOpenedArmClosed = 0x03
        , DisarmClosedArmOpened = 0x04
    }
}
