/*
 * Describes one sensor loop: its type, partition, delays, output controls and a raw Value that
 * also carries the guard state. It serializes all of these as flat XML elements. The Value setter
 * splits the incoming number. A set high bit makes State OnGuard and is removed from the stored
 * value; otherwise State becomes NoGuard, so State changes only through Value. SensorExtensions
 * adds a check for whether a sensor type is one of the guard kinds.
 */
namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    using System;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    public class SensorConfiguration : IXmlSerializable
    {
        public const int Count = 8;
        private ushort _value;

        /// <summary>
        /// A new entry starts as SensorType.First in the common partition and not under guard.
        /// </summary>
        public SensorConfiguration()
        {
            Type = SensorType.First;
            Razdel = RazdelType.RazdelCommon;
            State = SectionState.NoGuard;
        }

        public bool IsIndicationEnable { get; set; }

        public bool IsBlockEnable { get; set; }

        public bool IsMonitored { get; set; }

        public ushort Value
        {
            get { return _value; }
            // Worked example: 32773 (0x8005) stores 5 with State OnGuard, 5 stores 5 with NoGuard,
            // and 32768 stores 0 with OnGuard.
            set
            { 
                _value = value;
                
                // Для ПК88
                if (_value >= 32768)
                {
                    State = SectionState.OnGuard;
                    _value -= 32768;
                    return;
                }

                // Для ПК66
                State = SectionState.NoGuard;
            }
        }
        
        /// <summary>
        /// The setter is private, so only the Value setter changes State.
        /// </summary>
        public SectionState State { get; private set; }

        public SensorType Type { get; set; }

        public RazdelType Razdel { get; set; }
        
        public bool Monitor24Hours { get; set; }

        public bool BuzzerDisabled { get; set; }

        public bool ControlOutputLamp1 { get; set; }

        public bool ControlOutputLamp2 { get; set; }

        public bool ControlOutputSiren { get; set; }

        public bool FastArming { get; set; }

        public byte DelaySiren { get; set; }

        public byte DelayArming { get; set; }

        public byte DelayDisarming { get; set; }

        public bool MonitorLoopRecovery { get; set; }

        public byte DelayRecoveryControl { get; set; }

        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Elements are read in a fixed order, and every one except DelayRecoveryControl is
        /// required. A missing or bad element throws out of the method, with the earlier properties
        /// already set.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            IsMonitored = bool.Parse(reader.ReadElementString("IsMonitored"));
            // Going through the Value setter turns the guard bit in the stored number into State
            // on load.
            Value = ushort.Parse(reader.ReadElementString("Value"));
            Type = (SensorType)Enum.Parse(typeof(SensorType), reader.ReadElementString("Type"));
            Monitor24Hours = bool.Parse(reader.ReadElementString("Monitor24Hours"));
            BuzzerDisabled = bool.Parse(reader.ReadElementString("BuzzerDisabled"));
            ControlOutputLamp1 = bool.Parse(reader.ReadElementString("ControlOutputLamp1"));
            ControlOutputLamp2 = bool.Parse(reader.ReadElementString("ControlOutputLamp2"));
            ControlOutputSiren = bool.Parse(reader.ReadElementString("ControlOutputSiren"));
            FastArming = bool.Parse(reader.ReadElementString("FastArming"));
            DelaySiren = byte.Parse(reader.ReadElementString("DelaySiren"));
            DelayArming = byte.Parse(reader.ReadElementString("DelayArming"));
            DelayDisarming = byte.Parse(reader.ReadElementString("DelayDisarming"));
            MonitorLoopRecovery = bool.Parse(reader.ReadElementString("MonitorLoopRecovery"));
            Razdel = (RazdelType)Enum.Parse(typeof(RazdelType), reader.ReadElementString("Razdel"));
            IsIndicationEnable = bool.Parse(reader.ReadElementString("IsIndicationEnable"));
            IsBlockEnable = bool.Parse(reader.ReadElementString("IsBlockEnable"));

            // DelayRecoveryControl is optional. It is reset to 0 first, read only if the next
            // element has that name, and left at 0 when its text is not a byte.
            DelayRecoveryControl = 0;
            if (reader.IsStartElement("DelayRecoveryControl") && byte.TryParse(reader.ReadElementString("DelayRecoveryControl"), out var result))
            {
                DelayRecoveryControl = result;
            }
        }

        /// <summary>
        /// Writes the elements in the order ReadXml reads them, with DelayRecoveryControl last,
        /// where ReadXml checks for it.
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
            writer.WriteElementString("DelayRecoveryControl", DelayRecoveryControl.ToString());
        }
    }

    public static class SensorExtensions 
    {
        /// <summary>
        /// True only for the four guard sensor types; every other SensorType gives false.
        /// </summary>
        public static bool IsGuard(this SensorType sensorType)
        {
            return sensorType == SensorType.GuardZone ||
                   sensorType == SensorType.GuardPerimeter ||
                   sensorType == SensorType.GuardVolume ||
                   sensorType == SensorType.GuardEntranceArea;
        }
    }
}
