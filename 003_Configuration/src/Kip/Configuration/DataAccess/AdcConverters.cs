namespace Telmevio.Kip.Configuration.DataAccess
{
    using System;

    /// <summary>
    /// Function to convert values from ADC
    /// </summary>
    public static class AdcConverters
    {
        /// <summary>
        /// Коэффициент преобразования АЦП в напряжение
        /// </summary>
        public static double UPotentialScale => (int)ScaleTypes.UPotential / 1900d;

        /// <summary>
        /// Значение 0В (2048 - 1)
        /// </summary>
        public static ushort ZeroValue => 2047;

        /// <summary>
        /// Типы скалирования для напряжения и тока
        /// </summary>
        public enum ScaleTypes
        {
            /// <summary>
            /// Коэффициент преобразования АЦП в напряжение [В/ед.]
            /// </summary>
            UPotential = 10,
        }

        /// <summary>
        /// Преобразования значения АЦП в значение напряжения из сигнала
        /// </summary>
        /// <param name="value">Значение АЦП</param>
        /// <param name="scale">Тип скалирования<see cref="ScaleTypes"/></param>
        public static double AdcToVoltage(ushort value, ScaleTypes scale)
        {
            // value minus ZeroValue is an int, so codes below 2047 give negative voltages. Scale
            // 10 gives 10/1900 V per code: 2237 gives 190 * 10 / 1900 = 1.0 V, rounded to 3
            // decimals.
            return Math.Round((value - ZeroValue) * ((int)scale / 1900d), 3);
        }

        /// <summary>
        /// Преобразования значения напряжения из сигнала в значение АЦП
        /// </summary>
        /// <param name="value">Значение напряжения</param>
        /// <param name="scale">Тип скалирования<see cref="ScaleTypes"/></param>
        public static ushort VoltageToAdc(double value, ScaleTypes scale)
        {
            // This is the inverse of AdcToVoltage. The ushort cast truncates the fraction: 1.0 V
            // gives 190 + 2047 = 2237, and 0.0026 V gives 2047.494, stored as 2047.
            return (ushort)((value / ((int)scale / 1900d)) + ZeroValue);
        }

        /// <summary>
        /// Преобразования значения АЦП в ток
        /// </summary>
        /// <param name="adc">Ток</param>
        /// <param name="shunt">Шунт</param>
        public static double AdcToAmpers(ushort adc, ushort shunt)
        {
            // The shunt value takes the place of the scale: shunt 100 and adc 2237 give 100 / 1900
            // * 190 = 10.0, rounded to 3 decimals.
            return Math.Round(shunt / 1900d * (adc - ZeroValue), 3);
        }
    }
}
