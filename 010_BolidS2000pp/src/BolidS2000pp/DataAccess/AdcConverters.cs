/*
 * Converts between raw ADC counts and volts or amps. Each count is offset by ZeroValue and
 * multiplied by the scale divided by 1900, which is the same factor the Scale properties give.
 */
using System;

namespace Telmevio.BolidS2000pp.Configuration.DataAccess
{
    public static class AdcConverters
    {
        public enum ScaleTypes
        {
            UPotential = 10,
            UBolidS2000pp = 150,
            BolidS2000ppAmperage = 75
        }

        public static double UPotentialScale => (double) ScaleTypes.UPotential / 19 / 100;
        public static double URailScale => (double) ScaleTypes.UBolidS2000pp / 19 / 100;
        public static double AmpDrainageScale => (double) ScaleTypes.BolidS2000ppAmperage / 19 / 100;
        public static ushort ZeroValue => 0x7FF;

        public static double AdcToVoltage(ushort value, ScaleTypes scale)
        {
            // Example: 2237 (0x7FF + 190) with UPotential gives 190 × 10 / 1900 = 1.0. Counts
            // below 0x7FF give negative volts.
            return Math.Round((value - ZeroValue) * ((int) scale / 1900.0), 3);
        }

        public static ushort VoltageToAdc(double value, ScaleTypes scale)
        {
            // Inverse of AdcToVoltage: 1.0 with UPotential gives 1.0 × 190 + 2047 = 2237. The cast
            // drops any fraction.
            return (ushort) (value / ((int) scale / 1900.0) + ZeroValue);
        }

        public static double VoltageToAmpers(ushort voltage, ushort shunt)
        {
            return Math.Round(shunt / 75.0 * voltage, 3);
        }

        public static double AdcToAmpers(ushort adc, ushort shunt)
        {
            return Math.Round(shunt / 1900.0 * (adc - ZeroValue), 3);
        }
    }
}
