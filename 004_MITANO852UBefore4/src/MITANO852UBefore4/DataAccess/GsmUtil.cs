namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Класс, содержащий методы для работы с GSM сетью.
    /// </summary>
    public static class GsmUtil
    {
        /// <summary>
        /// Единица измерения силы сигнала GSM.
        /// </summary>
        public const string SignalStrengthUnit = "дБм";

        /// <summary>
        /// Единица измерения качества сигнала GSM.
        /// </summary>
        public const string SignalQualityUnit = "%";

        /// <summary>
        /// Символ значения силы или качества сигнала, которое
        /// невозможно или надежно определить.
        /// </summary>
        public const string NotKnownOrNotDetectable = "?";

        /// <summary>
        /// Значение силы или качества сигнала <see cref="GsmUtil.NotKnownOrNotDetectable"/>.
        /// </summary>
        public const int NotKnownOrNotDetectableValue = 99;

        /// <summary>
        /// Возвращает значение в поле "уровень сигнала".
        /// </summary>
        /// <param name="value">Сырое значение.</param>
        public static string ToSignalStrength(this byte value)
        {
            // 99 is tested before the range check, because it lies above 31 and would otherwise be
            // rejected.
            if (value == GsmUtil.NotKnownOrNotDetectableValue)
            {
                return GsmUtil.NotKnownOrNotDetectable;
            }

            if (value > 31)
            {
                throw new ArgumentException(
                    $"Недопустимое значение {value}.", nameof(value)
                );
            }

            // Each step is 2 dBm up from -113: 0 gives -113, 15 gives -83, 31 gives -51.
            var result = (value * 2 - 113).ToString();
            // The end values stand for everything beyond them, so they are marked as bounds rather
            // than exact levels.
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
        /// Возвращает значение в поле "качество сигнала".
        /// </summary>
        /// <param name="value">Сырое значение.</param>
        public static int ErrorRateToSignalQuality(byte value)
        {
            if (value > 7)
            {
                throw new ArgumentException(
                    $"Недопустимое значение {value}.", nameof(value)
                );
            }

            // Maps the table entry linearly and inverted onto 1..100: index 0 gives 100, index 7
            // gives 1; index 3 gives (1.13-0.14)/(18.1-0.14)≈0.055, so (1-0.055)*99+1≈94.54,
            // rounded to 95.
            var result = (int)Math.Round(
                    (((ErrorRateToPercent[value] - ErrorRateToPercent[0]) /
                        (ErrorRateToPercent[7] - ErrorRateToPercent[0]) * -1 + 1) * 99 + 1)
                );
            return result;
        }

        /// <summary>
        /// Типовые значения соотношения RxQual и качества сигнала в процентах.
        /// </summary>
        [SuppressMessage("Major Code Smell",
            "S4487:Unread \"private\" fields should be removed",
            Justification = "Исходы данные.")]
        private static readonly float[] ErrorRateToPercent =
            new float[] { 0.14f, 0.28f, 0.57f, 1.13f, 2.26f, 4.53f, 9.05f, 18.1f };
    }
}
