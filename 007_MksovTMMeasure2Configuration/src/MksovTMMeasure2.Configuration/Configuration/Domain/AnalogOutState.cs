/*
 * Mutable holder pairing an analog output's Voltage with its MeasuredVoltage, with no logic.
 */
namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class AnalogOutState
    {
        public float Voltage { get; set; }

        /// <summary>
        /// Измеренное напряжение.
        /// </summary>
        public float MeasuredVoltage { get; set; }
    }
}
