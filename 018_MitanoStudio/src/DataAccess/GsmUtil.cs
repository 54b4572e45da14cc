/*
 * Formats GSM signal readings for display. A strength code from 0 to 31 becomes a signed text
 * figure, and an error-rate code from 0 to 7 becomes a quality score from 1 to 100.
 */
using System;

namespace Telmevio.SKZV110.Configuration.DataAccess
{
    public static class GsmUtil
    {
        #region Constants
        public const string SignalStrengthUnit = "дБм";
        public const string SignalQualityUnit = "%";

        public const string NotKnownOrNotDetectable = "?";

        public const int NotKnownOrNotDetectableValue = 99;

        static readonly float[] ErrorRateToPercent = new[] { 0.14f, 0.28f, 0.57f, 1.13f, 2.26f, 4.53f, 9.05f, 18.10f };
        #endregion
        public static string ToSignalStrength(this ushort value)
        {
            if (value == NotKnownOrNotDetectableValue)
            {
                return NotKnownOrNotDetectable;
            }
            if (value > 31)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }
            // Each step adds 2, so code 10 gives 10*2-113 = -93. The end codes are open bounds: 0
            // gives "<=-113" and 31 gives ">=-51".
            var str = (value * 2 - 113).ToString();
            
            switch (value)
            {
                case 0:
                    str = "<=" + str; break;

                case 31:
                    str = ">=" + str; break;
            }
            return str;
        }

        public static int ErrorRateToSignalQuality(byte value)
        {
            if (value > 7)
            {
                throw new ArgumentException(string.Format("Недопустимое значение {0}.", value), "value");
            }
            // Scales the code's table entry linearly between the first and last entries and
            // inverts it, so code 0 gives 1.0 and code 7 gives 0.0. The return line then maps
            // these to 100 and 1.
            var result = (ErrorRateToPercent[value] - ErrorRateToPercent[0])
                / (ErrorRateToPercent[7] - ErrorRateToPercent[0]) * -1.0f + 1.0f;

            return (int)Math.Round(result * 99 + 1);
        }

    }
}
