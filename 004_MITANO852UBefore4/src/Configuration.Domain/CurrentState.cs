/*
 * Holds a snapshot of device status: time, optional signal strength and bit error rate, supply
 * voltage and presence, and case state.
 */
using System;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public class CurrentState
    {
        public DateTime DateTime { get; set; }

        public Byte? SignalStrength { get; set; }

        public Byte? BitErrorRate { get; set; }

        public Single SupplyVoltage { get; set; }

        public Boolean IsSupplyPresent { get; set; }

        public Boolean IsCaseOpen { get; set; }
    }
}
