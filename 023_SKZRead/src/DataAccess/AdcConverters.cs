using System;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
    public static class AdcConverters
    {
        /// <summary>
        /// Масштабный коэффициент для потенциала.
        /// </summary>
        public static double UPotentialScale
        {
            get { return 10 / 1900d; }
        }
        /// <summary>
        /// Масштабный коэффициент для напряжения на рельсах.
        /// </summary>
        public static double URailScale
        {
            get { return 150 / 1900d; }
        }
        /// <summary>
        /// Масштабный коэффициент для тока.
        /// </summary>
        public static double AmpDrainageScale
        {
            get { return 75 / 1900d; }
        }

        public static ushort ZeroValue { get { return 0x7FF; } }
        /// <summary>
        /// Конвертация из ADC в Vольты.
        /// </summary>
        /// <param name="value">Значение в ADC.</param>
        /// <param name="scale">Масштабный коэффициент.</param>
        /// <returns>Значение в вольтах.</returns>
        public static double AdcToVoltage(ushort value, ScaleTypes scale)
        {
            // Raw ADC words are offset by ZeroValue (2047), so readings below it give negative
            // volts. Example: 3947 on UPotential gives (3947 - 2047) * 10 / 1900 = 10.0.
            return Math.Round((value - ZeroValue) * ((int)scale / 1900d), 3);
        }
        /// <summary>
        /// Конвертирует напряжение в значение ADC.
        /// </summary>
        /// <param name="value">Напряжение в вольтах.</param>
        /// <param name="scale">Масштабирующий коэффициент.</param>
        public static ushort VoltageToAdc(double value, ScaleTypes scale)
        {
            // This is the inverse of AdcToVoltage. The cast drops the fraction, so a round trip
            // can come back one unit lower.
            return (ushort)((value / ((int)scale / 1900d)) + ZeroValue);
        }
        /// <summary>
        /// Конвертация ADC напряжения в Амперы.
        /// </summary>
        /// <param name="voltage">Значение напряжения в ADC.</param>
        /// <param name="shunt">Шунт.</param>
        /// <returns>Ток в Амперах.</returns>
        public static double VoltageToAmpers(ushort voltage, ushort shunt)
        {
            // Unlike AdcToAmpers, this subtracts no ZeroValue offset. Example: shunt 150 and
            // voltage 10 give 150 / 75 * 10 = 20.0.
            return Math.Round(shunt / 75d * voltage, 3);
        }
        /// <param name="adc">Значение в ADC.</param>
        /// <param name="shunt">Шунт.</param>
        /// <returns>Ток в амперах.</returns>
        public static double AdcToAmpers(ushort adc, ushort shunt)
        {
            // The shunt takes the place of the scale here: 1900 units above ZeroValue equal shunt
            // amperes. Example: shunt 75 and adc 2997 give 75 / 1900 * 950 = 37.5.
            return Math.Round(shunt / 1900d * (adc - ZeroValue), 3);
        }

        /// <summary>
        /// Each member's value is the full-scale figure that gets divided by 1900, the same figures
        /// used by the scale properties above.
        /// </summary>
        public enum ScaleTypes
        {
            UPotential = 10,
            USKZ = 150,
            SKZAmperage = 75
        }
    }
}
