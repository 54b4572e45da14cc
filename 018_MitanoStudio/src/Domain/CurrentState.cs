/*
 * Mutable snapshot of a device's live readings and modem state. It covers GSM level and status,
 * summed potential, voltage, current, energy and run-time counters, door state, temperature, SIM
 * identifier, operator name, and client connection details. Every property is a plain
 * auto-property with no validation. GsmLvl is nullable, so an unknown level stays distinct from
 * zero.
 */
using System.Xml.Serialization;

namespace Telmevio.SKZV110.Configuration.Domain
{
    public class CurrentState
    {
        public ushort? GsmLvl { get; set; }
        public ushort SummPotentialVal { get; set; }
        public ushort SkzVoltage { get; set; }
        public ushort SkzAmperage { get; set; }
        public double ElectricCounterInKwh { get; set; }
        public double OperatingTimeCounter220V { get; set; }
        public double OperatingTimeCounterPotential { get; set; }
        public ushort IsDoorOpened { get; set; }
        public short Temperature { get; set; }

        public string SimCcid { get; set; }
        public ushort GsmStatus { get; set; }

        public string OperatorName { get; set; }
        public string DeviceIpAddress { get; set; }
        public bool ClientConnected { get; set; }
        public string ClientIpAddress { get; set; }
        public ushort SecsFromLastGsmRequest { get; set; }
    }
}
