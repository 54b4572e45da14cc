/*
 * Converts raw ADC codes to physical values and back. A code is centred on ZeroValue (2047) and
 * multiplied by the channel's ScaleTypes value divided by 1900, and the three scale properties
 * expose those same factors.
 */
using System;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    public static class AdcConverters
    {
        public enum ScaleTypes
        {
            /// <summary>
            /// Потенциал на защитном сооружении.
            /// </summary>
            UPotential = 10,

            /// <summary>
            /// Напряжение на СКЗ.
            /// </summary>
            USKZ = 150,

            /// <summary>
            /// Ток дренажа.
            /// </summary>
            SKZAmperage = 75,
        }

        public static double UPotentialScale
        {
            get { return (double) ScaleTypes.UPotential/1900; }
        }

        public static double URailScale
        {
            get { return (double) ScaleTypes.USKZ/1900; }
        }

        public static double AmpDrainageScale
        {
            get { return (double) ScaleTypes.SKZAmperage/1900; }
        }

        public static ushort ZeroValue
        {
            get { return 2047; }
        }

        public static double AdcToVoltage(ushort value, ScaleTypes scale)
        {
            // Codes below ZeroValue give negative results; for example, 2147 with UPotential gives
            // 100 × 10/1900 ≈ 0.526 after rounding to three places.
            return Math.Round((value - ZeroValue)*((int) scale/1900.0), 3);
        }

        public static ushort VoltageToAdc(double value, ScaleTypes scale)
        {
            // This is the inverse of AdcToVoltage without rounding, and the cast truncates, so
            // 0.526 with UPotential gives 2146.94 and then 2146.
            return (ushort) (value/((int) scale/1900.0) + ZeroValue);
        }

        public static double VoltageToAmpers(ushort voltage, ushort shunt)
        {
            return Math.Round((shunt/75.0)*voltage, 3);
        }

        public static double AdcToAmpers(ushort adc, ushort shunt)
        {
            return Math.Round((shunt/1900.0)*(adc - ZeroValue), 3);
        }
    }
}
