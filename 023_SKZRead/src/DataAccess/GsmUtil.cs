using System;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
    public static class GsmUtil
    {
        public const string SignalStrengthUnit = "дБм";
        public const string SignalQualityUnit = "%";
        public const string NotKnownOrNotDetectable = "?";
        public const int NotKnownOrNotDetectableValue = 99;

        /// <summary>
        /// The index is the error level 0..7. The array must keep exactly eight ascending entries.
        /// </summary>
        static readonly float[] ErrorRateToPercent = {
            0.14f,
            0.28f,
            0.57f,
            1.13f,
            2.26f,
            4.53f,
            9.05f,
            18.1f
        };
        /// <summary>
        /// Конвертирует индекс качества в dBm. 
        /// Диапазон от –113 dBm до –51 dBm. 
        /// Если измерить невозможно, то значение - max.
        /// </summary>
        /// <param name="value">Индекс качества.</param>
        /// <returns>Качество сигнала в dBm.</returns>
        public static string ToSignalStrength(this UInt16 value)
        {
            // 99 is checked before the range check because it lies above 31.
            if (value == NotKnownOrNotDetectableValue)
            {
                return NotKnownOrNotDetectable;
            }
            if (value > 31)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }

            // dBm = 2 * value - 113. Example: 10 gives -93. The ends are open bounds: 0 gives
            // "<=-113" and 31 gives ">=-51".
            var result = (value * 2 - 113).ToString();
            switch (value)
            {
                case 0:
                    result = "<=" + result;
                    break;
                case 31:
                    result = ">=" + result;
                    break;
            }

            return result;
        }
        /// <summary>
        /// Конвертирует уровень ошибок в качество сигнала в процентах.
        /// Уровень ошибок в диапазоне от 0 до 7, где 0 - минимальный уровень, 
        /// а 7 - максимальный, то есть чем больше ошибок, тем худшее качество 
        /// сигнала.
        /// </summary>
        /// <param name="value">Уровень ошибок.</param>
        public static int ErrorRateToSignalQuality(byte value)
        {
            if (7 < value)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }
            // Rescales linearly so level 0 gives 100 and level 7 gives 1. Example: level 4 gives
            // (1 - (2.26 - 0.14) / (18.1 - 0.14)) * 99 + 1 = 88.3, which rounds to 88.
            return (int)Math.Round(((((ErrorRateToPercent[value] - ErrorRateToPercent[0]) / (ErrorRateToPercent[7] - ErrorRateToPercent[0]) * -1) + 1) * 99) + 1);
        }
    }
}
