/*
 * Turns GSM modem signal readings into display values: a strength code from 0 to 31 becomes dBm
 * text, and an error-rate code from 0 to 7 becomes a quality percentage from 1 to 100.
 */
using System;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    public static class GsmUtil
    {
        public const string SignalStrengthUnit = "дБм";
        public const string SignalQualityUnit = "%";
        public const string NotKnownOrNotDetectable = "?";
        public const int NotKnownOrNotDetectableValue = 99;
        static readonly float[] ErrorRateToPercent =
        {
            0.14f, 0.28f, 0.57f, 1.13f, 2.26f, 4.53f, 9.05f, 18.10f
        };
        public static string ToSignalStrength(this ushort value)
        {
            if (value == NotKnownOrNotDetectableValue)
                return NotKnownOrNotDetectable;
            if (value > 31)
                throw new ArgumentException($"Недопустимое значение {value}.", nameof(value));

            // Each step is 2 dBm up from -113, so code 10 gives -93; code 0 gets a "<=" prefix and
            // code 31 gets a ">=" prefix.
            var strength = (value * 2 - 113).ToString();

            switch (value)
            {
                case 0:
                    strength = "<=" + strength;
                    break;

                case 31:
                    strength = ">=" + strength;
                    break;
            }

            return strength;
        }
        public static int ErrorRateToSignalQuality(byte value)
        {
            if (value > 7)
                throw new ArgumentException($"Недопустимое значение {value}.", nameof(value));

            // Maps the table's percent linearly onto the range 100 down to 1. Code 0 gives 100,
            // code 7 gives 1, and code 4 gives (1 - 2.12 / 17.96) * 99 + 1 ≈ 88.
            return (int)Math.Round((1.0f - (ErrorRateToPercent[value] - ErrorRateToPercent[0]) /
                                   (ErrorRateToPercent[7] - ErrorRateToPercent[0])) *
                                       99 + 1);
        }
    }
}
