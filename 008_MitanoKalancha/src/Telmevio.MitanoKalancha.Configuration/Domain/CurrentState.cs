/*
 * Plain data holder, with no logic, for a device snapshot: the time, an optional GSM signal
 * strength and bit error rate, two supply voltages, and the supply and case flags.
 */
namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    using System;

    public class CurrentState
    {
        public DateTime DateTime { get; set; }

        public byte? SignalStrength { get; set; }

        public byte? BitErrorRate { get; set; }

        public float SupplyVoltage1 { get; set; }

        public float SupplyVoltage2 { get; set; }

        public bool IsSupplyPresent { get; set; }

        public bool IsCaseOpen { get; set; }
    }
}
