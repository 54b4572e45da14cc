/*
 * Converts raw device ADC counts into physical values and back. A count of 2047 is zero, and the
 * number of each scale type is the full-scale value reached 1900 counts away from zero; the ampere
 * methods use the shunt value the same way.
 */
using System;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    public static class AdcConverters
    {
        public static double UPotentialScale => 10d / 1900d;

        public enum ScaleTypes
        {
            UPotential = 10,

            USKZ = 150,

            SKZAmperage = 75
        }

        public static double URailScale => 150d / 1900d;

        public static double AmpDrainageScale => 75d / 1900d;

        public static ushort ZeroValue => 2047;

        public static double AdcToVoltage(UInt16 value, ScaleTypes scale)
        {
            // Example for UPotential: 3947 gives (3947 - 2047) * 10 / 1900 = 10.0 and 147 gives
            // -10.0; VoltageToAdc reverses this but truncates the fraction.
            return Math.Round((value - ZeroValue) * ((int)scale / 1900d), 3);
        }

        public static ushort VoltageToAdc(double value, ScaleTypes scale)
        {
            return (UInt16)(value / ((int)scale / 1900d) + ZeroValue);
        }

        public static double VoltageToAmpers(UInt16 voltage, UInt16 shunt)
        {
            return Math.Round(shunt / 75d * voltage, 3);
        }

        public static double AdcToAmpers(UInt16 adc, UInt16 shunt)
        {
            return Math.Round(shunt / 1900d * (adc - ZeroValue), 3);
        }
    }
}
