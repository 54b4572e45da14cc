using System;

namespace Telmevio.MitanoDtr.Configuration.DataAccess
{
    [Flags]
    public enum StatusOptions : uint
    {
        IsSupplyPresent = 0x01
        , IsTamperOpen = 0x02
    }
}
