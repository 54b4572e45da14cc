/*
 * Status flags combined by OR, where Clear (0) means no flag is set.
 */
namespace Telmevio.SKZV110.Configuration.Domain
{
    [System.Flags]
    public enum SKZStatus : ushort
    {
        Clear = 0,
        IsDoorOpen = 0x1,
        V220IsAvailable = 0x2,
        IsInPowerSaveMode =0x4
    }
}
