/*
 * Two bit flags for a uint status word, on bits 0 and 1.
 */
using System;

namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    [Flags]
    public enum StatusOptions : uint
    {
        IsSupplyPresent = 1 << 0,
        IsTamperOpen = 1 << 1,
    }
}
