/*
 * Converts raw ADC counts to scaled values and back: the reading is offset by ZeroValue, then
 * multiplied by a scale, which is an enum value over 1900 or, for currents, the shunt value over
 * 1900 or over 75.
 */
using System;

namespace Telmevio.SdzV3.Configuration.DataAccess {
	public static class AdcConverters {
		#region Scale types
		public enum ScaleTypes {
			UPotential = 2200 / 220,   // 10
			URail = 15 * 2200 / 220,   // 150
			AmpDrainage = 75
		}
		public static double UPotentialScale {
			get { return (double)ScaleTypes.UPotential / 1900d; }     // 0.005263158
		}
		public static double URailScale {
			get { return (double)ScaleTypes.URail / 1900d; }          // 0.078947368
		}
		public static double AmpDrainageScale {
			get { return (double)ScaleTypes.AmpDrainage / 1900d; }    // 0.039473684
		}
		#endregion

		public static UInt16 ZeroValue {
			get { return 2047; }
		}

		/// <summary>
		/// The ushort operands promote to int, so counts below 2047 give negative results; for
		/// example, 2237 with URail gives 190 × 150 / 1900 = 15.
		/// </summary>
		public static double AdcToVoltage(UInt16 value, ScaleTypes scale) {
			return Math.Round((value - ZeroValue) * ((int)scale / 1900d), 3);
		}
		public static UInt16 VoltageToAdc(double value, ScaleTypes scale) {
			// The cast truncates rather than rounds.
			return (UInt16)(value / ((int)scale / 1900d) + ZeroValue);
		}
		public static double VoltageToAmpers(UInt16 voltage, UInt16 shunt) {
			return Math.Round((((shunt / 75d)) * voltage), 3);
		}
		public static double AdcToAmpers(UInt16 adc, UInt16 shunt) {
			return Math.Round((shunt / 1900d) * (adc - ZeroValue), 3);
		}
	}
}
