using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Общие настройки ИСТОК 432TM
    /// </summary>
    public class GeneralInfo : IXmlSerializable
    {
        public uint Id { get; set; }

        public ushort Number { get; set; }

        public bool IsSupplyVoltageControled { get; set; }
        public ushort IsSupplyVoltageZoneNum { get; set; }
        public ushort IsSupplyVoltageSectionNum { get; set; }

        public bool IsSupplyPresenceControled { get; set; }
        public ushort IsSupplyPresenceZoneNum { get; set; }
        public ushort IsSupplyPresenceSectionNum { get; set; }

        public bool IsCaseOpeningControled { get; set; }
        public ushort IsCaseOpeningZoneNum { get; set; }
        public ushort IsCaseOpeningSectionNum { get; set; }

        public bool IsSoundAlertWhenArmDisarm { get; set; }
        public bool IsSoundAlertWhenLowBattery { get; set; }
        public bool IsSoundAlertAlarm220V { get; set; }
        public bool IsSoundAlertTamper { get; set; }
        public bool IsSoundAlertWhenNoConnection { get; set; }

        /// <summary>
        /// Не ставить на охрану при отсутствии сети 220 В
        /// </summary>
        public bool NotArmedIfAlarm220V { get; set; }

        public byte SupplyControlTimeSeconds { get; set; }

        public float DischargeVoltage { get; set; }

        public byte DischargeTimeSeconds { get; set; }

        public ushort GprsPingTimerSeconds { get; set; }

        public bool IsJammDetectEnabled { get; set; }
        public bool IsJammDetectSilent { get; set; }
        public bool IsJammDetectSirenaOn { get; set; }
        public bool IsJammDetectLampa1On { get; set; }
        public ushort JammDetectSensivity { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            Id = uint.Parse(reader.ReadElementString("Id"));
            Number = ushort.Parse(reader.ReadElementString("Number"));
            IsSupplyVoltageControled = bool.Parse(reader.ReadElementString("IsSupplyVoltageControled"));
            IsSupplyVoltageZoneNum = ushort.Parse(reader.ReadElementString("IsSupplyVoltageZoneNum"));
            IsSupplyVoltageSectionNum = ushort.Parse(reader.ReadElementString("IsSupplyVoltageSectionNum"));
            IsSupplyPresenceControled = bool.Parse(reader.ReadElementString("IsSupplyPresenceControled"));
            IsSupplyPresenceZoneNum = ushort.Parse(reader.ReadElementString("IsSupplyPresenceZoneNum"));
            IsSupplyPresenceSectionNum = ushort.Parse(reader.ReadElementString("IsSupplyPresenceSectionNum"));
            IsCaseOpeningControled = bool.Parse(reader.ReadElementString("IsCaseOpeningControled"));
            IsCaseOpeningZoneNum = ushort.Parse(reader.ReadElementString("IsCaseOpeningZoneNum"));
            IsCaseOpeningSectionNum = ushort.Parse(reader.ReadElementString("IsCaseOpeningSectionNum"));
            IsSoundAlertWhenArmDisarm = bool.Parse(reader.ReadElementString("IsSoundAlertWhenArmDisarm"));
            IsSoundAlertWhenLowBattery = bool.Parse(reader.ReadElementString("IsSoundAlertWhenLowBattery"));
            IsSoundAlertAlarm220V = bool.Parse(reader.ReadElementString("IsSoundAlertAlarm220V"));
            IsSoundAlertTamper = bool.Parse(reader.ReadElementString("IsSoundAlertTamper"));
            IsSoundAlertWhenNoConnection = bool.Parse(reader.ReadElementString("IsSoundAlertWhenNoConnection"));
            NotArmedIfAlarm220V = bool.Parse(reader.ReadElementString("NotArmedIfAlarm220V"));
            SupplyControlTimeSeconds = byte.Parse(reader.ReadElementString("SupplyControlTimeSeconds"));
            DischargeVoltage = float.Parse(reader.ReadElementString("DischargeVoltage"), CultureInfo.InvariantCulture);
            DischargeTimeSeconds = byte.Parse(reader.ReadElementString("DischargeTimeSeconds"));
            GprsPingTimerSeconds = ushort.Parse(reader.ReadElementString("GprsPingTimerSeconds"));
            IsJammDetectEnabled = bool.Parse(reader.ReadElementString("IsJammDetectEnabled"));
            IsJammDetectSilent = bool.Parse(reader.ReadElementString("IsJammDetectSilent"));
            IsJammDetectSirenaOn = bool.Parse(reader.ReadElementString("IsJammDetectSirenaOn"));
            IsJammDetectLampa1On = bool.Parse(reader.ReadElementString("IsJammDetectLampa1On"));
            JammDetectSensivity = ushort.Parse(reader.ReadElementString("JammDetectSensivity"));
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Id", Id.ToString());
            writer.WriteElementString("Number", Number.ToString());
            writer.WriteElementString("IsSupplyVoltageControled", IsSupplyVoltageControled.ToString());
            writer.WriteElementString("IsSupplyVoltageZoneNum", IsSupplyVoltageZoneNum.ToString());
            writer.WriteElementString("IsSupplyVoltageSectionNum", IsSupplyVoltageSectionNum.ToString());
            writer.WriteElementString("IsSupplyPresenceControled", IsSupplyPresenceControled.ToString());
            writer.WriteElementString("IsSupplyPresenceZoneNum", IsSupplyPresenceZoneNum.ToString());
            writer.WriteElementString("IsSupplyPresenceSectionNum", IsSupplyPresenceSectionNum.ToString());
            writer.WriteElementString("IsCaseOpeningControled", IsCaseOpeningControled.ToString());
            writer.WriteElementString("IsCaseOpeningZoneNum", IsCaseOpeningZoneNum.ToString());
            writer.WriteElementString("IsCaseOpeningSectionNum", IsCaseOpeningSectionNum.ToString());
            writer.WriteElementString("IsSoundAlertWhenArmDisarm", IsSoundAlertWhenArmDisarm.ToString());
            writer.WriteElementString("IsSoundAlertWhenLowBattery", IsSoundAlertWhenLowBattery.ToString());
            writer.WriteElementString("IsSoundAlertAlarm220V", IsSoundAlertAlarm220V.ToString());
            writer.WriteElementString("IsSoundAlertTamper", IsSoundAlertTamper.ToString());
            writer.WriteElementString("IsSoundAlertWhenNoConnection", IsSoundAlertWhenNoConnection.ToString());
            writer.WriteElementString("NotArmedIfAlarm220V", NotArmedIfAlarm220V.ToString());
            writer.WriteElementString("SupplyControlTimeSeconds", SupplyControlTimeSeconds.ToString());
            writer.WriteElementString("DischargeVoltage", DischargeVoltage.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("DischargeTimeSeconds", DischargeTimeSeconds.ToString());
            writer.WriteElementString("GprsPingTimerSeconds", GprsPingTimerSeconds.ToString());
            writer.WriteElementString("IsJammDetectEnabled", IsJammDetectEnabled.ToString());
            writer.WriteElementString("IsJammDetectSilent", IsJammDetectSilent.ToString());
            writer.WriteElementString("IsJammDetectSirenaOn", IsJammDetectSirenaOn.ToString());
            writer.WriteElementString("IsJammDetectLampa1On", IsJammDetectLampa1On.ToString());
            writer.WriteElementString("JammDetectSensivity", JammDetectSensivity.ToString());
        }
    }

    public class CurrentState
    {
        public DateTime DateTime { get; set; }

        public byte? SignalStrength { get; set; }

        public byte? BitErrorRate { get; set; }

        public float SupplyVoltage { get; set; }

        public bool IsSupplyPresent { get; set; }

        public bool IsCaseOpen { get; set; }
    }
}
