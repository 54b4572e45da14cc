using System;

namespace Telmevio.Mitano432Pe126.Configuration.DataAccess
{
    [Flags]
    public enum StatusOptions : uint
    {
        IsSupplyPresent = 0x01
        , IsTamperOpen = 0x02
    }
}
