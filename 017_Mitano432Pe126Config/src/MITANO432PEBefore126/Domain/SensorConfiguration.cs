/*
 * Holds the settings of one sensor loop (type, partition, threshold value, output controls, delays
 * and monitoring flags) and serializes them as a flat run of XML elements. ReadXml and WriteXml
 * share one fixed element order, which differs from the order the properties are declared in;
 * Razdel, IsIndicationEnable and IsBlockEnable come last. Nothing in this class catches parse
 * errors, so the caller decides how a failure is handled.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SensorType = Telmevio.Mitano852U4.Configuration.Domain.SensorType;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    public class SensorConfiguration : IXmlSerializable
    {
        /// <summary>
        /// Sensors sizes its array from this constant, so each collection holds exactly four loops.
        /// </summary>
        public const Int32 Count = 4;

        public SensorConfiguration()
        {
            // Defaults for a loop that was never read; Type and Razdel also keep them when reading
            // stops before their elements.
            this.Type = SensorType.First;
            this.Razdel = RazdelType.RazdelCommon;
        }

        public bool IsIndicationEnable { get; set; }

        public bool IsBlockEnable { get; set; }

        public bool IsMonitored { get; set; }

        /// <summary>
        /// Read with UInt16.Parse, so text outside 0 to 65535 makes ReadXml throw.
        /// </summary>
        public UInt16 Value { get; set; }

        public SensorType Type { get; set; }

        public RazdelType Razdel { get; set; }

        public bool Monitor24Hours { get; set; }

        public bool BuzzerDisabled { get; set; }

        public bool ControlOutputLamp1 { get; set; }

        public bool ControlOutputLamp2 { get; set; }

        public bool ControlOutputSiren { get; set; }

        public bool FastArming { get; set; }

        /// <summary>
        /// The delays are bytes, so ReadXml accepts 0 to 255 and throws OverflowException for
        /// larger text such as "300".
        /// </summary>
        public Byte DelaySiren { get; set; }

        public Byte DelayArming { get; set; }

        public Byte DelayDisarming { get; set; }

        /// <summary>
        ///     Обнаружение восстановления.
        /// </summary>
        public Boolean MonitorLoopRecovery { get; set; }



        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Fields are assigned one by one as their elements are read, so when an element is
        /// missing, the fields before it hold new values and the rest keep their previous ones. For
        /// a file lacking the last three elements, everything up to MonitorLoopRecovery is updated
        /// while Razdel, IsIndicationEnable and IsBlockEnable stay as they were. Because
        /// ReadElementString checks names, this order must match WriteXml.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            this.IsMonitored = Boolean.Parse(reader.ReadElementString("IsMonitored"));
            this.Value = UInt16.Parse(reader.ReadElementString("Value"));
            // Enum values travel by member name, as produced by ToString in WriteXml.
            this.Type = (SensorType)Enum.Parse(typeof(SensorType), reader.ReadElementString("Type"));
            this.Monitor24Hours = Boolean.Parse(reader.ReadElementString("Monitor24Hours"));
            this.BuzzerDisabled = Boolean.Parse(reader.ReadElementString("BuzzerDisabled"));
            this.ControlOutputLamp1 = Boolean.Parse(reader.ReadElementString("ControlOutputLamp1"));
            this.ControlOutputLamp2 = Boolean.Parse(reader.ReadElementString("ControlOutputLamp2"));
            this.ControlOutputSiren = Boolean.Parse(reader.ReadElementString("ControlOutputSiren"));
            this.FastArming = Boolean.Parse(reader.ReadElementString("FastArming"));
            this.DelaySiren = Byte.Parse(reader.ReadElementString("DelaySiren"));

            this.DelayArming = Byte.Parse(reader.ReadElementString("DelayArming"));
            this.DelayDisarming = Byte.Parse(reader.ReadElementString("DelayDisarming"));
            this.MonitorLoopRecovery = Boolean.Parse(reader.ReadElementString("MonitorLoopRecovery"));
            this.Razdel = (RazdelType)Enum.Parse(typeof(RazdelType), reader.ReadElementString("Razdel"));
            this.IsIndicationEnable = Boolean.Parse(reader.ReadElementString("IsIndicationEnable"));
            this.IsBlockEnable = Boolean.Parse(reader.ReadElementString("IsBlockEnable"));
        }

        /// <summary>
        /// Mirrors ReadXml element for element, so a new field must be added at the same position
        /// in both methods.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("IsMonitored", this.IsMonitored.ToString());

            // Value
            writer.WriteElementString("Value", this.Value.ToString());

            // Type
            writer.WriteElementString("Type", this.Type.ToString());

            // Monitor24Hours
            writer.WriteElementString("Monitor24Hours", this.Monitor24Hours.ToString());

            // BuzzerDisabled
            writer.WriteElementString("BuzzerDisabled", this.BuzzerDisabled.ToString());

            // ControlOutputLamp1
            writer.WriteElementString("ControlOutputLamp1", this.ControlOutputLamp1.ToString());

            // ControlOutputLamp2
            writer.WriteElementString("ControlOutputLamp2", this.ControlOutputLamp2.ToString());

            // ControlOutputSiren
            writer.WriteElementString("ControlOutputSiren", this.ControlOutputSiren.ToString());

            // FastArming
            writer.WriteElementString("FastArming", this.FastArming.ToString());

            // DelaySiren
            writer.WriteElementString("DelaySiren", this.DelaySiren.ToString());

            // DelayArming
            writer.WriteElementString("DelayArming", this.DelayArming.ToString());

            // DelayDisarming
            writer.WriteElementString("DelayDisarming", this.DelayDisarming.ToString());

            // MonitorLoopRecovery
            writer.WriteElementString("MonitorLoopRecovery", this.MonitorLoopRecovery.ToString());

            // Razdel
            writer.WriteElementString("Razdel", this.Razdel.ToString());

            // IsIndicationEnable
            writer.WriteElementString("IsIndicationEnable", this.IsIndicationEnable.ToString());

            // IsBlockEnable
            writer.WriteElementString("IsBlockEnable", this.IsBlockEnable.ToString());
        }

        #endregion // IXmlSerializable Members
    }
}
