/*
 * Mutable snapshot of a device's live readings and connection status. DeviceSKZ creates it empty
 * and other code fills it; it does no conversion or checks, so each value keeps whatever units its
 * writer uses. DeviceSKZ.WriteXml does not write it, so it is not kept in the device XML.
 */
using System;

namespace Telmevio.SKZV2.Configuration.Domain
{
    /// <summary>
    /// Текущее состояние СКЗ.
    /// </summary>
    public class CurrentState
    {
        public UInt16 BatteryLvl { get; set; }

        public UInt16 BatteryVoltage { get; set; }

        /// <summary>
        /// Nullable, unlike BatteryLvl, so an absent GSM level stays distinguishable from zero.
        /// </summary>
        public UInt16? GSMLvl { get; set; }

        public UInt16 SummPotentialVal { get; set; }

        public byte SummPotentialMinusCount { get; set; }

        public byte SummPotentialPlusCount { get; set; }

        public UInt16 SKZVoltage { get; set; }

        public byte SKZVoltageMinusCount { get; set; }

        public byte SKZVoltagePlusCount { get; set; }

        public UInt16 SKZAmperage { get; set; }

        public byte SKZAmperageMinusCount { get; set; }

        public byte SKZAmperagePlusCount { get; set; }

        public uint ElectricCounter { get; set; }

        public uint ElectricCounterInKwh { get; set; }

        public UInt16 ElectricCounterInKwhAfterPoint { get; set; }

        public uint OperatingTimeCounter220V { get; set; }

        public uint OperatingTimeCounterPotential { get; set; }

        public UInt16 IsDoorOpened { get; set; }

        public double Temperature { get; set; }

        public bool V220IsAvailable { get; set; }

        public UInt16 ServiceModeEnable { get; set; }

        public DateTime CurrentDateTime { get; set; }

        public UInt16 GSMStatus { get; set; }

        public bool IsBatteryCharging { get; set; }

        /// <summary>
        /// The string properties stay null until something assigns them.
        /// </summary>
        public string SimCCID { get; set; }

        public string OperatorName { get; set; }

        public string DeviceIpAddress { get; set; }

        public bool ClientConnected { get; set; }

        public string ClientIpAddress { get; set; }

        public UInt16 SecsFromLastGsmRequest { get; set; }

        public UInt16 LastGsmError { get; set; }
    }
}
