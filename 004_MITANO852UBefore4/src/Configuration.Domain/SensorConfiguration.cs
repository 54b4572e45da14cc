/*
 * Holds the settings of one sensor loop and round-trips them through XML as sixteen elements in a
 * fixed order. ReadXml has no fallback of its own. A missing element or a value that fails to
 * parse throws, leaving earlier fields updated and later ones untouched. The device class catches
 * that per sensor.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public class SensorConfiguration : IXmlSerializable
    {
        /// <summary>
        /// Equals the 8 sensor entries the device class allocates and serializes.
        /// </summary>
        public const Int32 Count = 8;

        /// <summary>
        /// These defaults remain when no file is loaded or when ReadXml fails before reaching Type
        /// or Razdel.
        /// </summary>
        public SensorConfiguration()
        {
            Type = SensorType.First;
            Razdel = RazdelType.RazdelCommon;
        }

        public Boolean IsIndicationEnable { get; set; }

        public Boolean IsBlockEnable { get; set; }

        public Boolean IsMonitored { get; set; }

        public UInt16 Value { get; set; }

        public SensorType Type { get; set; }

        public RazdelType Razdel { get; set; }

        public Boolean Monitor24Hours { get; set; }

        public Boolean BuzzerDisabled { get; set; }

        public Boolean ControlOutputLamp1 { get; set; }

        public Boolean ControlOutputLamp2 { get; set; }

        public Boolean ControlOutputSiren { get; set; }

        public Boolean FastArming { get; set; }

        public byte DelaySiren { get; set; }

        public byte DelayArming { get; set; }

        public byte DelayDisarming { get; set; }

        public Boolean MonitorLoopRecovery { get; set; }

        #region IXmlSerializable Member

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Razdel, IsIndicationEnable and IsBlockEnable come last, so a file lacking just those
        /// three still loads every other field before the throw.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            IsMonitored = Boolean.Parse(reader.ReadElementString("IsMonitored"));
            Value = UInt16.Parse(reader.ReadElementString("Value"));
            Type = (SensorType)Enum.Parse(typeof(SensorType), reader.ReadElementString("Type"));
            Monitor24Hours = Boolean.Parse(reader.ReadElementString("Monitor24Hours"));
            BuzzerDisabled = Boolean.Parse(reader.ReadElementString("BuzzerDisabled"));
            ControlOutputLamp1 = Boolean.Parse(reader.ReadElementString("ControlOutputLamp1"));
            ControlOutputLamp2 = Boolean.Parse(reader.ReadElementString("ControlOutputLamp2"));
            ControlOutputSiren = Boolean.Parse(reader.ReadElementString("ControlOutputSiren"));
            FastArming = Boolean.Parse(reader.ReadElementString("FastArming"));
            // Byte.Parse limits the delays to 0–255; '300' throws OverflowException.
            DelaySiren = Byte.Parse(reader.ReadElementString("DelaySiren"));
            DelayArming = Byte.Parse(reader.ReadElementString("DelayArming"));
            DelayDisarming = Byte.Parse(reader.ReadElementString("DelayDisarming"));
            MonitorLoopRecovery = Boolean.Parse(reader.ReadElementString("MonitorLoopRecovery"));
            Razdel = (RazdelType)Enum.Parse(typeof(RazdelType), reader.ReadElementString("Razdel"));
            IsIndicationEnable = Boolean.Parse(reader.ReadElementString("IsIndicationEnable"));
            IsBlockEnable = Boolean.Parse(reader.ReadElementString("IsBlockEnable"));
        }

        /// <summary>
        /// Element order must stay identical to ReadXml, since ReadElementString matches names
        /// strictly in sequence.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("IsMonitored", IsMonitored.ToString());
            writer.WriteElementString("Value", Value.ToString());
            writer.WriteElementString("Type", Type.ToString());
            writer.WriteElementString("Monitor24Hours", Monitor24Hours.ToString());
            writer.WriteElementString("BuzzerDisabled", BuzzerDisabled.ToString());
            writer.WriteElementString("ControlOutputLamp1", ControlOutputLamp1.ToString());
            writer.WriteElementString("ControlOutputLamp2", ControlOutputLamp2.ToString());
            writer.WriteElementString("ControlOutputSiren", ControlOutputSiren.ToString());
            writer.WriteElementString("FastArming", FastArming.ToString());
            writer.WriteElementString("DelaySiren", DelaySiren.ToString());
            writer.WriteElementString("DelayArming", DelayArming.ToString());
            writer.WriteElementString("DelayDisarming", DelayDisarming.ToString());
            writer.WriteElementString("MonitorLoopRecovery", MonitorLoopRecovery.ToString());
            writer.WriteElementString("Razdel", Razdel.ToString());
            writer.WriteElementString("IsIndicationEnable", IsIndicationEnable.ToString());
            writer.WriteElementString("IsBlockEnable", IsBlockEnable.ToString());
        }

        #endregion
    }
}
