/*
 * Converts raw ADC counts centred on 2047 into volts or amperes, and volts back into counts.
 */
using System;

namespace Telmevio.SkzLoraBridge.Configuration.DataAccess
{
    public static class AdcConverters
    {
        public enum ScaleTypes
        {
            UPotential = 10
        }

        public static double UPotentialScale => 10d / 1900d;

        public static ushort ZeroValue => 2047;

        public static double AdcToVoltage( ushort value, ScaleTypes scale)
        {
            // The difference is computed as an int, so inputs below 2047 give negative volts. For
            // example, 2237 gives 190 × 10/1900 = 1.0.
            return Math.Round((value - ZeroValue) * ((int)scale / 1900d), 3);
        }

        public static ushort VoltageToAdc( double value, ScaleTypes scale)
        {
            // This is the inverse of AdcToVoltage, truncated by the cast: 1.0 becomes 190 + 2047 =
            // 2237, and -1.0 becomes 1857.
            return (ushort)(value / ((int)scale / 1900d) + ZeroValue);
        }

        public static double AdcToAmpers( ushort adc, ushort shunt)
        {
            // For example, with shunt 100 and adc 2237, the result is 100/1900 × 190 = 10.0.
            return Math.Round((shunt / 1900d * (adc - ZeroValue)), 3);
        }
    }
}
