using System;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    public class GeneralInfo : IXmlSerializable
    {

        public const String IdPropertyName = "Id";
        public const String PasswordPropertyName = "Password";
        public const String IsSupplyVoltageControledPropertyName = "IsSupplyVoltageControled";
        public const String IsSupplyPresenceControledPropertyName = "IsSupplyPresenceControled";
        public const String IsCaseOpeningControledPropertyName = "IsCaseOpeningControled";
        public const String IsSoundAlertWhenArmDisarmPropertyName = "IsSoundAlertWhenArmDisarm";
        public const String SupplyControlTimeSecondsPropertyName = "SupplyControlTimeSeconds";
        public const String DischargeVoltagePropertyName = "DischargeVoltage";
        public const String DischargeTimeSecondsPropertyName = "DischargeTimeSeconds";
        public const String IsSupplyVoltageZoneNumPropertyName = "IsSupplyVoltageZoneNum";
        public const String IsSupplyVoltageSectionNumPropertyName = "IsSupplyVoltageSectionNum";
        public const String IsSupplyPresenceZoneNumPropertyName = "IsSupplyPresenceZoneNum";
        public const String IsSupplyPresenceSectionNumPropertyName = "IsSupplyPresenceSectionNum";
        public const String IsCaseOpeningZoneNumPropertyName = "IsCaseOpeningZoneNum";
        public const String IsCaseOpeningSectionNumPropertyName = "IsCaseOpeningSectionNum";

        /// <summary>
        /// Gets or sets the 220 alert enabled.
        /// </summary>
        public bool IsSupplyVoltageControled { get; set; }
        public UInt16 IsSupplyVoltageZoneNum { get; set; }
        public UInt16 IsSupplyVoltageSectionNum { get; set; }

        /// <summary>
        /// Gets or sets the battery alert enabled.
        /// </summary>
        public bool IsSupplyPresenceControled { get; set; }
        public UInt16 IsSupplyPresenceZoneNum { get; set; }
        public UInt16 IsSupplyPresenceSectionNum { get; set; }

        /// <summary>
        /// Gets or sets the tamper alert enabled.
        /// </summary>
        public bool IsCaseOpeningControled { get; set; }
        public UInt16 IsCaseOpeningZoneNum { get; set; }
        public UInt16 IsCaseOpeningSectionNum { get; set; }

        /// <summary>
        /// Gets or sets the low battery alert sound enabled.
        /// </summary>
        public bool IsSoundAlertWhenLowBattery { get; set; }

        /// <summary>
        /// Gets or sets the alarm 220 alert sound enabled.
        /// </summary>
        public bool IsSoundAlertAlarm220V { get; set; }

        /// <summary>
        /// Gets or sets the tamper alert sound enabled.
        /// </summary>
        public bool IsSoundAlertTamper { get; set; }

        /// <summary>
        /// Gets or sets the arm/disarm events alert sound enabled.
        /// </summary>
        public bool IsSoundAlertWhenArmDisarm { get; set; }

        /// <summary>
        /// Gets or sets the loss of communication alert sound enabled.
        /// </summary>
        public bool IsSoundAlertWhenNoConnection { get; set; }


        /// <summary>
        /// Gets or sets the supply control time.
        /// </summary>
        public byte SupplyControlTimeSeconds { get; set; }


        /// <summary>
        /// Gets or sets the discharge voltage.
        /// </summary>
        public float DischargeVoltage { get; set; }

        /// <summary>
        /// Gets or sets the discharge time in seconds.
        /// </summary>
        public byte DischargeTimeSeconds { get; set; }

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
            this.IsSupplyVoltageControled = bool.Parse(reader.ReadElementString(IsSupplyVoltageControledPropertyName));
            this.IsSupplyVoltageZoneNum = UInt16.Parse(reader.ReadElementString(IsSupplyVoltageZoneNumPropertyName));
            this.IsSupplyVoltageSectionNum = UInt16.Parse(reader.ReadElementString(IsSupplyVoltageSectionNumPropertyName));
            this.IsSupplyPresenceControled = bool.Parse(reader.ReadElementString(IsSupplyPresenceControledPropertyName));
            this.IsSupplyPresenceZoneNum = UInt16.Parse(reader.ReadElementString(IsSupplyPresenceZoneNumPropertyName));
            this.IsSupplyPresenceSectionNum = UInt16.Parse(reader.ReadElementString(IsSupplyPresenceSectionNumPropertyName));
            this.IsCaseOpeningControled = bool.Parse(reader.ReadElementString(IsCaseOpeningControledPropertyName));
            this.IsCaseOpeningZoneNum = UInt16.Parse(reader.ReadElementString(IsCaseOpeningZoneNumPropertyName));
            this.IsCaseOpeningSectionNum = UInt16.Parse(reader.ReadElementString(IsCaseOpeningSectionNumPropertyName));
            this.IsSoundAlertWhenArmDisarm = bool.Parse(reader.ReadElementString(IsSoundAlertWhenArmDisarmPropertyName));
            this.SupplyControlTimeSeconds = byte.Parse(reader.ReadElementString(SupplyControlTimeSecondsPropertyName));
            this.DischargeVoltage = float.Parse(reader.ReadElementString(DischargeVoltagePropertyName), System.Globalization.CultureInfo.InvariantCulture);
            this.DischargeTimeSeconds = byte.Parse(reader.ReadElementString(DischargeTimeSecondsPropertyName));

            // звуковые оповещения: в файлах, сохранённых раньше, их нет
            if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "IsSoundAlertWhenLowBattery")
            {
                this.IsSoundAlertWhenLowBattery = bool.Parse(reader.ReadElementString("IsSoundAlertWhenLowBattery"));
                this.IsSoundAlertAlarm220V = bool.Parse(reader.ReadElementString("IsSoundAlertAlarm220V"));
                this.IsSoundAlertTamper = bool.Parse(reader.ReadElementString("IsSoundAlertTamper"));
                this.IsSoundAlertWhenNoConnection = bool.Parse(reader.ReadElementString("IsSoundAlertWhenNoConnection"));
            }
        }

        /// <summary>
        /// type을 개체의 XML 형식 표현으로 변환합니다.
        /// </summary>
        /// <param name="writer">type을 직렬화하는 메서드에 의해 생성된 개체의 상태를 쓰는 <see cref="T:System.Xml.XmlWriter"/> 스트림입니다.</param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString(IsSupplyVoltageControledPropertyName, this.IsSupplyVoltageControled.ToString());
            writer.WriteElementString(IsSupplyVoltageZoneNumPropertyName, this.IsSupplyVoltageZoneNum.ToString());
            writer.WriteElementString(IsSupplyVoltageSectionNumPropertyName, this.IsSupplyVoltageSectionNum.ToString());
            writer.WriteElementString(IsSupplyPresenceControledPropertyName, this.IsSupplyPresenceControled.ToString());
            writer.WriteElementString(IsSupplyPresenceZoneNumPropertyName, this.IsSupplyPresenceZoneNum.ToString());
            writer.WriteElementString(IsSupplyPresenceSectionNumPropertyName, this.IsSupplyPresenceSectionNum.ToString());
            writer.WriteElementString(IsCaseOpeningControledPropertyName, this.IsCaseOpeningControled.ToString());
            writer.WriteElementString(IsCaseOpeningZoneNumPropertyName, this.IsCaseOpeningZoneNum.ToString());
            writer.WriteElementString(IsCaseOpeningSectionNumPropertyName, this.IsCaseOpeningSectionNum.ToString());
            writer.WriteElementString(IsSoundAlertWhenArmDisarmPropertyName, this.IsSoundAlertWhenArmDisarm.ToString());
            writer.WriteElementString(SupplyControlTimeSecondsPropertyName, this.SupplyControlTimeSeconds.ToString());
            writer.WriteElementString(DischargeVoltagePropertyName, this.DischargeVoltage.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString(DischargeTimeSecondsPropertyName, this.DischargeTimeSeconds.ToString());
            writer.WriteElementString("IsSoundAlertWhenLowBattery", this.IsSoundAlertWhenLowBattery.ToString());
            writer.WriteElementString("IsSoundAlertAlarm220V", this.IsSoundAlertAlarm220V.ToString());
            writer.WriteElementString("IsSoundAlertTamper", this.IsSoundAlertTamper.ToString());
            writer.WriteElementString("IsSoundAlertWhenNoConnection", this.IsSoundAlertWhenNoConnection.ToString());
        }

        #endregion
    }
}
