/*
 * Holds a device's configurable settings: identifier, server port, SIM APN credentials, shunt,
 * electricity counter setup, potential time counter and client wait times. ReadXml and WriteXml
 * exchange them as a flat run of child elements in one fixed order, so the two methods must change
 * together. ControlRegister and ServiceModeEnable are not part of that run. The last three
 * elements are optional on read, so input that lacks them still loads.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.SKZV110.Configuration.Domain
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

        public ushort Shunt { get; set; }

        public ushort ControlRegister { get; set; }

        public ushort ServiceModeEnable { get; set; }

        public ushort ElcounterImpulsesOnKwh { get; set; }

        public uint ElcounterStartKwh { get; set; }

        public ushort TimeCounterPotentialMin { get; set; }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Elements must arrive in exactly this order. ReadElementString throws XmlException
            // when the next element has a different name, and Convert.ToUInt16 throws on text that
            // is not a whole number in the range 0–65535.
            Id = Convert.ToUInt16(
                reader.ReadElementString(nameof(Id)));

            ServerPort = Convert.ToUInt16(
                reader.ReadElementString(nameof(ServerPort)));

            SimApn = reader.ReadElementString(
                ViewModelExtensions.GetPropertyName(() => SimApn));

            SimLogin = reader.ReadElementString(
                ViewModelExtensions.GetPropertyName(() => SimLogin));

            SimPassword = reader.ReadElementString(
                ViewModelExtensions.GetPropertyName(() => SimPassword));
            
            Shunt = Convert.ToUInt16(
                reader.ReadElementString(
                    ViewModelExtensions.GetPropertyName(() => Shunt)));

            ElcounterImpulsesOnKwh = Convert.ToUInt16(
                reader.ReadElementString(
                    ViewModelExtensions.GetPropertyName(() => ElcounterImpulsesOnKwh)));

            ElcounterStartKwh = Convert.ToUInt32(
                reader.ReadElementString(
                    ViewModelExtensions.GetPropertyName(() => ElcounterStartKwh)));
            // From here on, each read is wrapped so that a missing element or a bad number is
            // swallowed. The property then keeps its current value, which is 0 on a fresh
            // instance.
            try
            {
                TimeCounterPotentialMin =
                    Convert.ToUInt16(
                        reader.ReadElementString(
                            ViewModelExtensions.GetPropertyName(() => TimeCounterPotentialMin)));
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                // Same tolerance as above; this element and the next follow
                // TimeCounterPotentialMin, matching the write order.
                MaxClientMsgWaitTimeSec = Convert.ToUInt16(
                    reader.ReadElementString(nameof(MaxClientMsgWaitTimeSec)));
            }
            catch (Exception)
            {

            }

            try
            {
                MaxClientConnectWaitTimeMin = Convert.ToUInt16(
                    reader.ReadElementString(nameof(MaxClientConnectWaitTimeMin)));
            }
            catch (Exception)
            {

            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Written in the order ReadXml expects, and the three optional values are always
            // written, so output from here reads back in full.
            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => Id), Id.ToString());

            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => ServerPort), ServerPort.ToString());

            // A null string is written as an empty element, which reads back as an empty string
            // rather than null.
            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => SimApn), SimApn);

            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => SimLogin), SimLogin);

            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => SimPassword), SimPassword);

            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => Shunt), Shunt.ToString());

            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => ElcounterImpulsesOnKwh),
                ElcounterImpulsesOnKwh.ToString());

            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => ElcounterStartKwh),
                ElcounterStartKwh.ToString());

            writer.WriteElementString(
                ViewModelExtensions.GetPropertyName(() => TimeCounterPotentialMin),
                TimeCounterPotentialMin.ToString());
            writer.WriteElementString(
                nameof(MaxClientMsgWaitTimeSec),
                MaxClientMsgWaitTimeSec.ToString());
            writer.WriteElementString(
                nameof(MaxClientConnectWaitTimeMin),
                MaxClientConnectWaitTimeMin.ToString());
        }
    }
}
