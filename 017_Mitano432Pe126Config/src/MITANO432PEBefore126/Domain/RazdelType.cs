namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    public enum RazdelType
    {
        First = 0x01
        , RazdelName1 = 0x01
        , RazdelName2 = 0x02
        , RazdelName3 = 0x03
        , RazdelName4 = 0x04
        , RazdelCommon = 0x11
        , Last = 0x11
    }
}
