/*
 * Partition codes 1 to 8 plus a common partition at 0x11. First and Last alias the ends, so a loop
 * from First to Last also passes the unnamed values 9 to 16.
 */
namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public enum RazdelType
    {
        First = 0x01
        , RazdelName1 = 0x01
        , RazdelName2 = 0x02
        , RazdelName3 = 0x03
        , RazdelName4 = 0x04
        , RazdelName5 = 0x05
        , RazdelName6 = 0x06
        , RazdelName7 = 0x07
        , RazdelName8 = 0x08
        , RazdelCommon = 0x11
        , Last = 0x11
    }
}
