/*
 * Mutable holder for one analog input's voltage, DAC value, calibration flag and interpolated
 * reading, with no logic of its own.
 */
namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class AnalogInState
    {
        public float Voltage { get; set; }

        /// <summary>
        /// Значение ЦАПа.
        /// </summary>
        public ushort DacValue { get; set; }

        public bool IsCalibrationOn { get; set; }

        public float InterpolatedValue { get; set; }
    }
}
