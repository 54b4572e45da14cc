using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Шлейфы: общие параметры блокировки и телеметрии и настройки четырёх шлейфов
    /// </summary>
    public class Sensors : IXmlSerializable
    {
        public Sensors()
        {
            SensorConfigurations = new SensorConfiguration[SensorConfiguration.Count];
            for (int i = 0; i < SensorConfiguration.Count; i++)
                SensorConfigurations[i] = new SensorConfiguration();
            TelemetryPeriodMinutes = 1;
        }

        public ushort SensorConfigurationAlarmCount { get; set; }

        public ushort SensorConfigurationBlockTime { get; set; }

        public ushort SensorConfigurationUnblockTime { get; set; }

        /// <summary>
        /// Записывать значения аналоговых шлейфов в архив
        /// </summary>
        public bool WriteAnalogValuesToArchive { get; set; }

        /// <summary>
        /// Период телеметрии аналоговых шлейфов, мин
        /// </summary>
        public ushort TelemetryPeriodMinutes { get; set; }

        public SensorConfiguration[] SensorConfigurations { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            for (int i = 0; i < SensorConfigurations.Length; i++)
            {
                reader.ReadStartElement("SensorConfiguration");
                SensorConfigurations[i].ReadXml(reader);
                reader.ReadEndElement();
            }

            SensorConfigurationAlarmCount = ushort.Parse(reader.ReadElementString("SensorConfigurationAlarmCount"));
            SensorConfigurationBlockTime = ushort.Parse(reader.ReadElementString("SensorConfigurationBlockTime"));
            SensorConfigurationUnblockTime = ushort.Parse(reader.ReadElementString("SensorConfigurationUnblockTime"));
            WriteAnalogValuesToArchive = bool.Parse(reader.ReadElementString("WriteAnalogValuesToArchive"));
            TelemetryPeriodMinutes = ushort.Parse(reader.ReadElementString("TelemetryPeriodMinutes"));
        }

        public void WriteXml(XmlWriter writer)
        {
            for (int i = 0; i < SensorConfigurations.Length; i++)
            {
                writer.WriteStartElement("SensorConfiguration");
                writer.WriteAttributeString("id", i.ToString());
                SensorConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }

            writer.WriteElementString("SensorConfigurationAlarmCount", SensorConfigurationAlarmCount.ToString());
            writer.WriteElementString("SensorConfigurationBlockTime", SensorConfigurationBlockTime.ToString());
            writer.WriteElementString("SensorConfigurationUnblockTime", SensorConfigurationUnblockTime.ToString());
            writer.WriteElementString("WriteAnalogValuesToArchive", WriteAnalogValuesToArchive.ToString());
            writer.WriteElementString("TelemetryPeriodMinutes", TelemetryPeriodMinutes.ToString());
        }
    }

    public class SensorConfiguration : IXmlSerializable
    {
        public const int Count = 4;

        public SensorConfiguration()
        {
            Type = SensorType.First;
            Razdel = RazdelType.RazdelCommon;
            AdcDataType = "";
        }

        public bool IsMonitored { get; set; }

        private ushort _value;

        /// <summary>
        /// Значение АЦП; прибор передаёт в старшем бите признак "на охране", он переносится в <see cref="State"/>
        /// </summary>
        public ushort Value
        {
            get { return _value; }
            set
            {
                State = (value & 0x8000) != 0 ? SectionState.OnGuard : SectionState.NoGuard;
                _value = (ushort)(value & 0x7FFF);
            }
        }

        public SectionState State { get; set; }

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
        public bool IsIndicationEnable { get; set; }
        public bool IsBlockEnable { get; set; }

        /// <summary>
        /// Нижний порог АЦП и соответствующее ему значение величины
        /// </summary>
        public ushort AdcDown { get; set; }
        public float AdcDownValue { get; set; }

        /// <summary>
        /// Верхний порог АЦП и соответствующее ему значение величины
        /// </summary>
        public ushort AdcHigh { get; set; }
        public float AdcHighValue { get; set; }

        /// <summary>
        /// Единица измерения величины (не более 4 символов)
        /// </summary>
        public string AdcDataType { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            IsMonitored = bool.Parse(reader.ReadElementString("IsMonitored"));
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
            DelayRecoveryControl = byte.Parse(reader.ReadElementString("DelayRecoveryControl"));
            Razdel = (RazdelType)Enum.Parse(typeof(RazdelType), reader.ReadElementString("Razdel"));
            IsIndicationEnable = bool.Parse(reader.ReadElementString("IsIndicationEnable"));
            IsBlockEnable = bool.Parse(reader.ReadElementString("IsBlockEnable"));
            AdcDown = ushort.Parse(reader.ReadElementString("AdcDown"));
            AdcDownValue = float.Parse(reader.ReadElementString("AdcDownValue"), CultureInfo.InvariantCulture);
            AdcHigh = ushort.Parse(reader.ReadElementString("AdcHigh"));
            AdcHighValue = float.Parse(reader.ReadElementString("AdcHighValue"), CultureInfo.InvariantCulture);
            AdcDataType = reader.ReadElementString("AdcDataType");
        }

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
            writer.WriteElementString("DelayRecoveryControl", DelayRecoveryControl.ToString());
            writer.WriteElementString("Razdel", Razdel.ToString());
            writer.WriteElementString("IsIndicationEnable", IsIndicationEnable.ToString());
            writer.WriteElementString("IsBlockEnable", IsBlockEnable.ToString());
            writer.WriteElementString("AdcDown", AdcDown.ToString());
            writer.WriteElementString("AdcDownValue", AdcDownValue.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("AdcHigh", AdcHigh.ToString());
            writer.WriteElementString("AdcHighValue", AdcHighValue.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("AdcDataType", AdcDataType);
        }
    }

    public static class SensorExtensions
    {
        /// <summary>
        /// Охранный ли тип шлейфа
        /// </summary>
        public static bool IsGuard(this SensorType sensorType)
        {
            return sensorType == SensorType.GuardZone
                || sensorType == SensorType.GuardPerimeter
                || sensorType == SensorType.GuardVolume
                || sensorType == SensorType.GuardEntranceArea;
        }
    }
}
