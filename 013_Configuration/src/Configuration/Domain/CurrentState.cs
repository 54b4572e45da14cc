/*
 * Plain holder for the latest device status readings: time, GSM signal figures, supply voltage and
 * presence, and case opening; the GSM values are nullable.
 */
using System;

namespace Telmevio.MitanoDtr.Configuration.Domain
{
    public class CurrentState
    {
        public DateTime DateTime { get; set; }

        public byte? SignalStrength { get; set; }

        public byte? BitErrorRate { get; set; }

        public float SupplyVoltage { get; set; }

        public bool IsSupplyPresent { get; set; }

        public bool IsCaseOpen { get; set; }
    }
}
