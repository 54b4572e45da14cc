/*
 * Holds a device's general settings and persists them as a flat run of child elements, one per
 * property. ReadXml uses ReadElementString, which expects each element by name in turn, so it must
 * follow exactly the order WriteXml emits; a new field has to be added at the same position in
 * both. ControlRegister and ServiceModeEnable are not serialized, and DoorControllerTypeNew is not
 * written but is reset from DoorControllerType on each read.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.SKZV2.Configuration.Domain
{
    public class GeneralInfo : IXmlSerializable
    {
        public ushort Id { get; set; }

        public ushort ServerPort { get; set; }

        public string SimApn { get; set; }

        public string SimLogin { get; set; }

        public string SimPassword { get; set; }

        public ushort MaxClientMsgWaitTimeSec { get; set; }

        public ushort MaxClientConnectWaitTimeMin { get; set; }

        public ushort DataCollectingInterval { get; set; }

        public ushort Shunt { get; set; }

        public bool DoorControlEnable { get; set; }

        public ushort DoorControllerType { get; set; }
        public ushort DoorControllerTypeNew { get; set; }

        public ushort ControlRegister { get; set; }

        public ushort ServiceModeEnable { get; set; }

        public uint ElcounterImpulsesOnKwh { get; set; }

        public uint ElcounterStartKwh { get; set; }

        public ushort TimeCounterPotentialMin { get; set; }

        #region IXmlSerializable

        /// <summary>
        /// Returns null as IXmlSerializable permits, so no schema is offered.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The first eleven elements are required: a missing element or a value Parse rejects, such
        /// as "70000" for a ushort, throws and stops the read with the object partly filled.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Id = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => Id)));
            ServerPort = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => ServerPort)));
            // Strings are taken as read; a null written by WriteXml comes back as an empty string,
            // because the empty element reads as "".
            SimApn = reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SimApn));
            SimLogin = reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SimLogin));
            SimPassword = reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SimPassword));
            DataCollectingInterval = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DataCollectingInterval)));
            Shunt = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => Shunt)));
            // bool.Parse accepts the "True" or "False" text that bool.ToString writes.
            DoorControlEnable = bool.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable)));
            DoorControllerType = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType)));
            // Copies the loaded type into DoorControllerTypeNew, so both hold the same value right
            // after a read.
            DoorControllerTypeNew = DoorControllerType;
            ElcounterImpulsesOnKwh = uint.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => ElcounterImpulsesOnKwh)));
            ElcounterStartKwh = uint.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => ElcounterStartKwh)));

            // The last three elements are optional: any exception while reading one is swallowed
            // and the property keeps its current value, 0 on a new instance, so XML without these
            // elements still loads.
            try
            {
                TimeCounterPotentialMin = ushort.Parse(reader.ReadElementString(nameof(TimeCounterPotentialMin)));
            }
            catch (Exception)
            {
                // ignored
            }
            try
            {
                MaxClientMsgWaitTimeSec = ushort.Parse(reader.ReadElementString(nameof(MaxClientMsgWaitTimeSec)));
            }
            catch (Exception)
            {
                // ignored
            }
            try
            {
                MaxClientConnectWaitTimeMin = ushort.Parse(reader.ReadElementString(nameof(MaxClientConnectWaitTimeMin)));
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Writes all fourteen elements in the order ReadXml reads them, each value as element
        /// text.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => Id), Id.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => ServerPort), ServerPort.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SimApn), SimApn);
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SimLogin), SimLogin);
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SimPassword), SimPassword);
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DataCollectingInterval), DataCollectingInterval.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => Shunt), Shunt.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable), DoorControlEnable.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType), DoorControllerType.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => ElcounterImpulsesOnKwh), ElcounterImpulsesOnKwh.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => ElcounterStartKwh), ElcounterStartKwh.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => TimeCounterPotentialMin), TimeCounterPotentialMin.ToString());
            // These two element names come from nameof, matching the nameof lookups in ReadXml.
            writer.WriteElementString(nameof(MaxClientMsgWaitTimeSec), MaxClientMsgWaitTimeSec.ToString());
            writer.WriteElementString(nameof(MaxClientConnectWaitTimeMin), MaxClientConnectWaitTimeMin.ToString());
        }

        #endregion
    }
}
