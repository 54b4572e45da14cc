using System;

namespace Telmevio.Kip.Configuration.DataAccess
{
    public static class GsmUtil
    {
        public const string SignalStrengthUnit = "дБм";
        
        public const string SignalQualityUnit = "%";

        public const string NotKnownOrNotDetectable = "?";
        
        public const int NotKnownOrNotDetectableValue = 99;

        /// <summary>
        /// Indexed by RXQUAL 0 to 7. Each percentage is roughly double the previous one.
        /// </summary>
        private static readonly float[] ErrorRateToPercent = {0.14f, 0.28f, 0.57f, 1.13f, 2.26f, 4.53f, 9.05f, 18.1f};

        /// <summary>
        /// Перевод значения уровня сигнала GSM модема в дБм.
        /// </summary>
        /// <param name="value">0 - не менее –113 дБм</param>
        /// <returns></returns>
        public static string ToSignalStrength(this UInt16 value)
        {
            // 99 is checked before the range limit because it exceeds 31 but means unknown.
            if (value == NotKnownOrNotDetectableValue)
            {
                return NotKnownOrNotDetectable;
            }

            // 31 — не менее -51 дБм
            if (value > 31)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }

            // Each step is 2 dBm up from -113. For example, 10 gives 10*2-113 = -93.
            string result = ((value * 2) - 113).ToString();
            // The ends of the scale are open bounds, so 0 yields "<=-113" and 31 yields ">=-51".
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
        /// Перевод значения уровня сигнала GSM модема в %.
        /// </summary>
        /// <param name="value">0-7 as RXQUAL values in the table in GSM 05.08</param>
        /// <returns></returns>
        public static int ErrorRateToSignalQuality(byte value)
        {
            if (7 < value)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }

            // Maps the error rate linearly and inversely onto 100 to 1. Index 0 gives 100, index 7
            // gives 1, and index 4 gives about 88.
            return (int)Math.Round((((ErrorRateToPercent[value] - ErrorRateToPercent[0]) / (ErrorRateToPercent[7] - ErrorRateToPercent[0])) * -1f + 1f) * 99f + 1f);
        }
    }
}
