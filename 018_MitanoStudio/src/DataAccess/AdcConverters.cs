/*
 * Scales raw counts in the range 0–1023 to physical values rounded to three decimals, and back.
 * Full scale maps to −5 for potential, to 100 for voltage, or to the given shunt value for
 * current.
 */
using System;

namespace Telmevio.SKZV110.Configuration.DataAccess
{
    public static class AdcConverters
    {
        public static double AdcToPotential(ushort value)
        {
            return Math.Round(value / 1023.0 * (-5.0), 3);
        }

        public static double AdcToVoltage(ushort value)
        {
            return Math.Round(value / 1023.0 * 100.0, 3);
        }

        public static ushort VoltageToAdc(double value)
        {
            // The cast truncates rather than rounds: 50.0 gives 50 / 100 * 1023 = 511.5, which
            // becomes 511.
            return (ushort)(value / 100.0 * 1023.0);
        }

        public static double AdcToAmpers(ushort adc, ushort shunt)
        {
            return Math.Round(adc / 1023.0 * shunt, 3);
        }
    }
}
