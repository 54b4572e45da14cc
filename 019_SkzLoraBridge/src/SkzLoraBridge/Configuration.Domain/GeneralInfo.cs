/*
 * Holds the general device configuration: identifier, GPS coordinates split into high and low
 * parts, primary and reserve server endpoints, GSM credentials, LoRa radio settings, two RS485
 * port configs, door and alarm settings, tube and document details. XML persistence covers only
 * Id, DoorControlEnable, DoorControllerType and AlarmsEnableMask. Both ReadXml and WriteXml take
 * each element name from ViewModelExtensions.GetPropertyName on the same property lambda, so the
 * names on both sides stay in step.
 */
using System;
using System.Linq.Expressions;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;

namespace Telmevio.SkzLoraBridge.Configuration.Domain
{
    public class GeneralInfo : IXmlSerializable
    {
        public uint Id { get; set; }

        public sbyte GpsLatHi { get; set; }

        public uint GpsLatLow { get; set; }

        public sbyte GpsLongHi { get; set; }

        public uint GpsLongLow { get; set; }

        public IPAddress GeneralIpAddress { get; set; }

        public ushort GeneralTcpPort { get; set; }

        public IPAddress ReserveIpAddress { get; set; }

        public ushort ReserveTcpPort { get; set; }

        public string GsmApn { get; set; }

        public string GsmLogin { get; set; }

        public string GsmPassword { get; set; }

        public ushort BroadcastScanTimeSeconds { get; set; }

        public ushort SendBroadcastIntervalSeconds { get; set; }

        public ushort TransmitPower { get; set; }

        public ushort SpreadingFactor { get; set; }

        public ushort CodingRate { get; set; }

        public ushort Bandwidth { get; set; }

        public ushort SendRetryCount { get; set; }

        /// <summary>
        /// Each port config's concrete type and Mode tell whether it is disabled, master or slave.
        /// These two ports are not part of the XML.
        /// </summary>
        public Rs485Config Rs485Config2 { get; set; }

        public Rs485Config Rs485Config3 { get; set; }

        public ushort HighDataCollectingBatteryLvl { get; set; }

        public bool DoorControlEnable { get; set; }

        public ushort DoorControllerType { get; set; }

        /// <summary>
        /// DoorControllerTypeNew is set equal to DoorControllerType after loading. It is never
        /// written to XML.
        /// </summary>
        public ushort DoorControllerTypeNew { get; set; }

        public ushort AlarmsEnableMask { get; set; }

        public ushort ServiceModeEnable { get; set; }

        public string TubeName {get; set; }

        public float TubeKilometer { get; set; }

        public ushort DeviceType { get; set; }

        public ushort[] SerialNumber { get; set; }

        public string DocumentSerialNumber { get; set; }

        public DateTime DocumentBuildDate { get; set; }

        #region IXmlSerializable Member

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            // Reads four elements in the exact order WriteXml writes them. There is no catch, so a
            // missing or malformed value throws to the caller, and fields parsed before the
            // failure keep their new values.
            Id = uint.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => Id)));
            DoorControlEnable = bool.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable)));
            DoorControllerType = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType)));
            // Copying the loaded type here makes DoorControllerTypeNew and DoorControllerType
            // equal right after a load.
            DoorControllerTypeNew = DoorControllerType;
            AlarmsEnableMask = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => AlarmsEnableMask)));
        }

        public void WriteXml(XmlWriter writer)
        {
            // This order must match ReadXml, because ReadElementString reads siblings in sequence.
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => Id), Id.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable), DoorControlEnable.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType), DoorControllerType.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => AlarmsEnableMask), AlarmsEnableMask.ToString());
        }

        #endregion
    }
}
