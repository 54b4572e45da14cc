/*
 * Turns GSM modem readings into display text: a signal code becomes dBm, with 99 shown as unknown,
 * and an error-rate code becomes a quality percentage.
 */
using System;

namespace Telmevio.SdzV3.Configuration.DataAccess {
	public static class GsmUtil {
		public const string SignalStrengthUnit = "дБм";
		public const string SignalQualityUnit = "%";
		public const string NotKnownOrNotDetectable = "?";
		public const int NotKnownOrNotDetectableValue = 99;

		public static string ToSignalStrength(this UInt16 value) {
			if (value == NotKnownOrNotDetectableValue) {
				return NotKnownOrNotDetectable;
			}
			if (value > 31) {
				throw new ArgumentException($"Недопустимое значение {value}.", nameof(value));
			}

			// The codes are 2 dB apart, so 10 gives -93; the ends 0 and 31 get "<=" and ">="
			// prefixes.
			var retVal = ((value * 2) - 113).ToString();

			switch (value) {
				case 0:
					retVal = "<=" + retVal;
					break;
				case 31:
					retVal = ">=" + retVal;
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Convert GSM error rate value to signal quality value (in percent).
		/// </summary>
		public static int ErrorRateToSignalQuality(byte value) {
			// Byte is unsigned, so only the upper bound needs checking.
			if (7 < value) {
				throw new ArgumentException($"Недопустимое значение {value}.", nameof(value));
			}

			// Rescales so that code 0 gives 100 and code 7 gives 1; for example, code 4 gives (1 −
			// 2.12 / 17.96) × 99 + 1 ≈ 88.
			return (int)Math.Round((((((_errorRateToPercent[value] - _errorRateToPercent[0]) / (_errorRateToPercent[7] - _errorRateToPercent[0])) * -1f) + 1f) * 99f + 1f));
		}

		private static readonly float[] _errorRateToPercent = { 0.14f, 0.28f, 0.57f, 1.13f, 2.26f, 4.53f, 9.05f, 18.10f };
	}
}
