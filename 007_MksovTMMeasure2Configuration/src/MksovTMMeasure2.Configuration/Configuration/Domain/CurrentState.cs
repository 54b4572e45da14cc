/*
 * Snapshot of a device's live readings: power, clock, discrete inputs and outputs with their kWh
 * counters, and the analog channels.
 */
using System;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class CurrentState
    {
        public float PowerVoltage { get; set; }

        public DateTime CurrentDateTime { get; set; }

        public bool DiscreteIn1State { get; set; }

        public bool DiscreteIn2State { get; set; }

        public float DiscreteIn1CounterKwh { get; set; }

        public float DiscreteIn2CounterKwh { get; set; }

        public bool DiscreteOut1State { get; set; }
        public bool DiscreteOut2State { get; set; }

        public InputPowerType InputPowerType { get; set; }

        public float InputPowerVoltage { get; set; }

        /// <summary>
        /// The analog channel objects are created once and are get-only, so they are never null and
        /// updates must change their properties in place.
        /// </summary>
        public AnalogInState AnalogIn1 { get; } = new AnalogInState(); 

        public AnalogInState AnalogIn2 { get; } = new AnalogInState();

        public AnalogInState AnalogIn3 { get; } = new AnalogInState();

        public AnalogOutState AnalogOut1 { get; } = new AnalogOutState();
    }
}
