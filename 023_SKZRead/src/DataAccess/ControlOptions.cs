/*
 * Bit flags, combinable with OR, selecting which device controls and alerts apply.
 */
using System;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
  [Flags]
  public enum ControlOptions : uint
  {
    SupplyVoltageControled = 1,
    SupplyPresenceControled = 2,
    CaseOpeningControled = 4,
    SoundAlertWhenArmDisarm = 8
  }
}
