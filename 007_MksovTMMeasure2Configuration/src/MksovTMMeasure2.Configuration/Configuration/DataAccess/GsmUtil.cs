using System;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    /// <summary>
    ///     Statistic modem GSM functions.
    /// </summary>
    public static class GsmUtil
    {
        /// <summary>
        ///     Для уровня сигнала в дБ.
        /// </summary>
        public const string SignalStrengthUnit = "дБм";

        /// <summary>
        ///     Для уровне качества сигнала.
        /// </summary>
        public const string SignalQualityUnit = "%";

        /// <summary>
        ///     Неизвестный или не определимый сигнал.
        /// </summary>
        public const string NotKnownOrNotDetectable = "?";

        /// <summary>
        ///     Неизвестный или не определимый сигнал.
        /// </summary>
        public const int NotKnownOrNotDetectableValue = 99;

        /// <summary>
        ///     Convert mobile signal strength to dBm.
        /// </summary>
        /// <param name="value">Value to converting.</param>
        /// <returns>dBm value.</returns>
        /// <remarks>
        ///     dBm(from 3GPP TS 27.007 8.5) range 0..31
        ///     0 = <= -113 dBm
        ///     1 = -111 dBm
        ///     2 .. 30 = -109 .. -53 dBm
        ///     31 = >= -51 dBm
        ///     99 = not known or not detectable
        /// </remarks>
        public static string ToSignalStrength(this UInt16 value)
        {
            // Code 99 is checked first because it is the only code above 31 that is accepted.
            if (value == NotKnownOrNotDetectableValue)
            {
                return NotKnownOrNotDetectable;
            }
            if (value > 31)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }
            // Example: 1 gives -111 and 15 gives -83. 0 and 31 get bound prefixes, giving "<=-113"
            // and ">=-51".
            var strength = (value*2 - 113).ToString();
            switch (value)
            {
                case 0:
                    strength = string.Format("<={0}",
                                           strength);
                    break;
                case 31:
                    strength = string.Format(">={0}", strength);
                    break;
            }
            return strength;
        }

        /// <summary>
        ///     3GPP TS 45.008 8.2.4 7.2.4 BER
        /// </summary>
        private static readonly float[] ErrorRateToPercent = {0.14f, 0.28f, 0.57f, 1.13f, 2.26f, 4.53f, 9.05f, 18.1f};

        ///<summary>
        ///    Преобразует код частоты ошибок (от 0 до 7) в качество сигнала в процентах.
        /// </summary>
        public static int ErrorRateToSignalQuality(byte value)
        {
            // The 99 "unknown" code is not accepted here and throws like any other code above 7.
            if (7 < value)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }
            // BER is mapped linearly between the first and last table entries onto 100..1. Code 0
            // gives 100, code 7 gives 1, and code 4 gives (1 - 2.12/17.96)*99 + 1, which rounds to
            // 88.
            return (int) Math.Round((((ErrorRateToPercent[value] - ErrorRateToPercent[0])/
                                      (ErrorRateToPercent[7] - ErrorRateToPercent[0])*(-1) + 1)*99 + 1));
        }
    }
}
