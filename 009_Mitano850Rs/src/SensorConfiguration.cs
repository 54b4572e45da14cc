using System;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    /// <summary>
    /// Settings of one input loop. XML is read by position, so ReadXml and WriteXml must list
    /// elements in the same order. Elements added later sit at the end and are read tolerantly.
    /// </summary>
    public class SensorConfiguration : IXmlSerializable
    {
        public const int Count = 8;

        private ushort _value;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="SensorConfiguration"/>.
        /// </summary>
        public SensorConfiguration()
        {
            // Defaults for a new sensor. State stays NoGuard until Value is assigned.
            this.Type = SensorType.First;
            this.Razdel = RazdelType.RazdelCommon;
            this.State = SectionState.NoGuard;
        }

        public bool IsIndicationEnable { get; set; }
        public bool IsBlockEnable { get; set; }
        public ushort ZoneNumContactId { get; set; }

        /// <summary>
        /// Получает или задает признак включенного контроля входа.
        /// </summary>
        public bool IsMonitored { get; set; }

        /// <summary>
        /// Bit 15 carries the guard flag and is split off into State. For example, assigning 32773
        /// stores 5 and sets OnGuard, while assigning 5 stores 5 and sets NoGuard. The getter never
        /// returns bit 15.
        /// </summary>
        public ushort Value
        {
            get { return _value; }
            set
            {
                _value = value;
                if (_value >= 32768)
                {
                    State = SectionState.OnGuard;
                    _value -= 32768;
                    return;
                }
                State = SectionState.NoGuard;
            }
        }

        /// <summary>
        /// Получает признак взятости под охрану.
        /// </summary>
        public SectionState State { get; private set; }

        /// <summary>
        /// Получает или задает тип входа.
        /// </summary>
        public SensorType Type { get; set; }

        /// <summary>
        /// Получает или задает раздел.
        /// </summary>
        public RazdelType Razdel { get; set; }

        /// <summary>
        /// Получает или задает признак мониторинга зоны в УП.
        /// </summary>
        public bool Monitor24Hours { get; set; }

        /// <summary>
        /// Получает или задает признак выключения тонального извещателя.
        /// </summary>
        public bool BuzzerDisabled { get; set; }

        /// <summary>
        /// Получает или задает признак включения ДИ1.
        /// </summary>
        public bool ControlOutputLamp1 { get; set; }

        /// <summary>
        /// Получает или задает признак включения ДИ2.
        /// </summary>
        public bool ControlOutputLamp2 { get; set; }

        /// <summary>
        /// Получает или задает признак включения сирены ИУ.
        /// </summary>
        public bool ControlOutputSiren { get; set; }

        /// <summary>
        /// Получает или задает признак быстрого взятия ШС (только на выход из режима проникновения).
        /// </summary>
        public bool FastArming { get; set; }

        /// <summary>
        /// Получает или задает время сигнализации в секундах раздела при тревожном извещении в ШС.
        /// </summary>
        public byte DelaySiren { get; set; }

        /// <summary>
        /// Получает или задает время задержки при снятии под охрану в секундах.
        /// </summary>
        public byte DelayArming { get; set; }

        /// <summary>
        /// Получает или задает время задержки при постановке под охрану в секундах.
        /// </summary>
        public byte DelayDisarming { get; set; }

        /// <summary>
        /// Получает или задает задержку в секундах, после которой будет сформировано извещение об окончании нарушения в ШС.
        /// </summary>
        public byte DelayRecoveryControl { get; set; }

        /// <summary>
        /// Получает или задает признак контроля сигнала "окончание нарушения" в ШС.
        /// </summary>
        public bool MonitorLoopRecovery { get; set; }        

        #region IXmlSerializable

        /// <summary>
        /// Этот метод зарезервирован и не должен использоваться. При реализации интерфейса <see cref="T:System.Xml.Serialization.IXmlSerializable"/>을(를) 구현하면 <see cref="M:System.Xml.Serialization.IXmlSerializable.GetSchema"/> 메서드에서 유형에 대한 XML 스키마를 설명하는 스키마를 반환해야 합니다. 또한 LT<see cref="M:System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter)"/> 및 <see cref="M:System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader)"/> 메서드가 type을 직렬화하고 역직렬화하는 시 쓰는 XML 형식과 같아야 합니다.<see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/>을(를) 사용할 수 있습니다. 이 특성은 type에 적용될 수 있습니다. XML 스키마를 반환하기 위해 메서드가 제공되는 경우에는 <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/> 이 <see cref="P:System.Xml.Serialization.XmlSchemaProviderAttribute.IsAny"/>를 true로 설정합니다.스키마에 대한 추가 정보는 <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/>에 대한 설명서를 참조하세요.
        /// </summary>
        /// <returns>
        /// 가 클래스를 설명하는 데 필요한 <see cref="T:System.Xml.Schema.XmlSchema"/>.
        /// </returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// XML 형식 표현에서 type을 읽어 들입니다.
        /// </summary>
        /// <param name="reader">type 역직렬화 메서드에 의해 구축되는 개체의 데이터를 읽는 <see cref="T:System.Xml.XmlReader"/> 스트림입니다.</param>
        public void ReadXml(XmlReader reader)
        {
            this.IsMonitored = bool.Parse(reader.ReadElementString("IsMonitored"));
            // State is taken from bit 15 of the stored number. WriteXml saves the getter's result,
            // which has that bit cleared.
            this.Value = ushort.Parse(reader.ReadElementString("Value"));
            this.Type = (SensorType)Enum.Parse(typeof(SensorType), reader.ReadElementString("Type"));
            this.Monitor24Hours = bool.Parse(reader.ReadElementString("Monitor24Hours"));
            this.BuzzerDisabled = bool.Parse(reader.ReadElementString("BuzzerDisabled"));
            this.ControlOutputLamp1 = bool.Parse(reader.ReadElementString("ControlOutputLamp1"));
            this.ControlOutputLamp2 = bool.Parse(reader.ReadElementString("ControlOutputLamp2"));
            this.ControlOutputSiren = bool.Parse(reader.ReadElementString("ControlOutputSiren"));
            this.FastArming = bool.Parse(reader.ReadElementString("FastArming"));
            // Delays are single bytes, 0–255 seconds; larger numbers make byte.Parse throw.
            this.DelaySiren = byte.Parse(reader.ReadElementString("DelaySiren"));
            this.DelayArming = byte.Parse(reader.ReadElementString("DelayArming"));
            this.DelayDisarming = byte.Parse(reader.ReadElementString("DelayDisarming"));
            this.MonitorLoopRecovery = bool.Parse(reader.ReadElementString("MonitorLoopRecovery"));
            // Новый пункт
            this.Razdel = (RazdelType)Enum.Parse(typeof(RazdelType), reader.ReadElementString("Razdel"));
            this.IsIndicationEnable = bool.Parse(reader.ReadElementString("IsIndicationEnable"));
            this.IsBlockEnable = bool.Parse(reader.ReadElementString("IsBlockEnable"));
            // Повыешнная совместимость со старыми конфигурациями
            try
            {
                // Older files lack this element. ReadElementString then throws without consuming
                // the next element, and the value falls back to 0. An unparsable number also gives
                // 0.
                this.ZoneNumContactId = ushort.Parse(reader.ReadElementString("ZoneNumContactId"));
            }
            catch (Exception)
            {
                this.ZoneNumContactId = 0;
            }

            // Defaults to 0 when the element is absent or not a byte. IsStartElement checks the
            // name first, so a missing trailing element is not an error.
            this.DelayRecoveryControl = 0;
            byte temp;
            if (reader.IsStartElement("DelayRecoveryControl") && byte.TryParse(reader.ReadElementString("DelayRecoveryControl"), out temp))
            {
                this.DelayRecoveryControl = temp;
            }
        }

        /// <summary>
        /// type을 개체의 XML 형식 표현으로 변환합니다.
        /// </summary>
        /// <param name="writer">type을 직렬화하는 메서드에 의해 생성된 개체의 상태를 쓰는 <see cref="T:System.Xml.XmlWriter"/> 스트림입니다.</param>
        public void WriteXml(XmlWriter writer)
        {
            // Order must match ReadXml. DelayRecoveryControl goes last, because ReadXml treats it
            // as optional trailing data.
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
            // новый пункт
            writer.WriteElementString("Razdel", Razdel.ToString());
            writer.WriteElementString("IsIndicationEnable", IsIndicationEnable.ToString());
            writer.WriteElementString("IsBlockEnable", IsBlockEnable.ToString());

            writer.WriteElementString("ZoneNumContactId", ZoneNumContactId.ToString());

            writer.WriteElementString("DelayRecoveryControl", DelayRecoveryControl.ToString());
        }

        #endregion
    }

    public static class SensorExtensions
    {
        /// <summary>
        /// True only for the four guard types listed. Every other SensorType, including the
        /// constructor default First, gives false.
        /// </summary>
        public static bool IsGuard(this SensorType sensorType)
        {
            return (sensorType == SensorType.GuardZone)
                || (sensorType == SensorType.GuardPerimeter)
                || (sensorType == SensorType.GuardVolume)
                || (sensorType == SensorType.GuardEntranceArea);
        }
    }
}
