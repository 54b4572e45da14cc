/*
 * Status bit flags packed into a ushort; Clear means none set.
 */
using System;

namespace Telmevio.SKZV2.Configuration.Domain
{
  [Flags]
  public enum SKZStatus : ushort
  {
    Clear = 0,
    IsDoorOpen = 1 << 0,
    V220IsAvailable = 1 << 1,
    IsInPowerSaveMode = 1 << 2
  }
}
