/*
 * Holds the device's general settings: identifiers, supply and case-opening monitoring, discharge
 * thresholds, the GPRS ping period, GSM jamming detection and sound alerts, and maps them to a
 * flat XML element sequence. Reading is split into a required block that throws on any bad element
 * and two later blocks that fall back to defaults with a message box, so files lacking the later
 * elements still load. WriteXml always writes every element in the order ReadXml expects.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.MitanoDtr.Configuration.Domain
{
    public class GeneralInfo : IXmlSerializable
    {
        /// <summary>
        /// These names are the XML element names used by both ReadXml and WriteXml, so changing one
        /// changes the file format and breaks reading of existing files.
        /// </summary>
        public const string IdPropertyName = "Id";
        public const string PasswordPropertyName = "Password";
        public const string NumberPropertyName = "Number";
        public const string IsSupplyVoltageControledPropertyName = "IsSupplyVoltageControled";
        public const string IsSupplyPresenceControledPropertyName = "IsSupplyPresenceControled";
        public const string IsCaseOpeningControledPropertyName = "IsCaseOpeningControled";
        public const string SupplyControlTimeSecondsPropertyName = "SupplyControlTimeSeconds";
        public const string DischargeVoltagePropertyName = "DischargeVoltage";
        public const string DischargeTimeSecondsPropertyName = "DischargeTimeSeconds";
        public const string GprsPingTimerSecondsPropertyName = "GprsPingTimerSeconds";
        public const string JammDetectSensivityPropertyName = "JammDetectSensivity";
        public const string IsJammDetectEnabledPropertyName = "IsJammDetectEnabled";
        public const string IsJammDetectSilentPropertyName = "IsJammDetectSilent";
        public const string IsJammDetectSirenaOnPropertyName = "IsJammDetectSirenaOn";
        public const string IsJammDetectLampa1OnPropertyName = "IsJammDetectLampa1On";
        
        public uint Id { get; set; }

        public uint Password { get; set; }

        public ushort Number { get; set; }

        /// <summary>
        /// Jamming-detection settings; they are read in their own optional block and reset to false
        /// and 0 when absent.
        /// </summary>
        public bool IsJammDetectEnabled { get; set; }
        public bool IsJammDetectSilent { get; set; }//true - бесшумный отсчет подтверждения времени радиопомех с номинальной чувствительностью ( IsAlgorOtchetPomehiEnabled = true)
        public bool IsJammDetectSirenaOn { get; set; }//true - Включение сирены при обнаружении радиопомех - при соответствущей настройке параметра "Оповещение по Истоку"
        public bool IsJammDetectLampa1On { get; set; }//если false то Выход ЛАМПА1 включается только при вскрытии корпуса

        public ushort JammDetectSensivity { get; set; }

        /// <summary>
        /// Each monitored input pairs a flag with a zone kind and a section number; the flags are
        /// required in XML while the zone and section values are optional.
        /// </summary>
        public bool IsSupplyVoltageControled { get; set; }
        public ushort IsSupplyVoltageZoneNum { get; set; } //Щитка = 1, Цифровой = 2, Нет = 3
        public ushort IsSupplyVoltageSectionNum { get; set; }//от 1 до 255

        public bool IsSupplyPresenceControled { get; set; }
        public ushort IsSupplyPresenceZoneNum { get; set; }//Щитка = 1, Цифровой = 2, Нет = 3
        public ushort IsSupplyPresenceSectionNum { get; set; }//от 1 до 255

        public bool IsCaseOpeningControled { get; set; }
        public ushort IsCaseOpeningZoneNum { get; set; }//Щитка = 1, Цифровой = 2, Нет = 3
        public ushort IsCaseOpeningSectionNum { get; set; }//от 1 до 255

        /// <summary>
        /// Sound-alert switches; they default to true when missing from the file.
        /// </summary>
        public bool IsSoundAlertWhenLowBattery { get; set; }
        public bool IsSoundAlertAlarm220V { get; set; }
        public bool IsSoundAlertTamper { get; set; }
        public bool IsSoundAlertWhenNoConnection { get; set; }

        /// <summary>
        /// Stored as a byte, so byte.Parse rejects values above 255 and the required block fails.
        /// </summary>
        public byte SupplyControlTimeSeconds { get; set; }

        /// <summary>
        /// Read and written with the invariant culture, so a value such as 3.5 keeps its '.'
        /// separator whatever the system locale.
        /// </summary>
        public float DischargeVoltage { get; set; }

        public byte DischargeTimeSeconds { get; set; }

        public ushort GprsPingTimerSeconds { get; set; }


        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// ReadElementString consumes elements strictly in sequence, so the order here must stay
        /// identical to WriteXml.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Required block: a missing or unparsable element here throws out of ReadXml
            // unhandled, leaving the properties read before it already assigned.
            Id = uint.Parse(reader.ReadElementString(IdPropertyName));
            Password = uint.Parse(reader.ReadElementString(PasswordPropertyName));
            Number = ushort.Parse(reader.ReadElementString(NumberPropertyName));
            
            IsSupplyVoltageControled = bool.Parse(reader.ReadElementString(IsSupplyVoltageControledPropertyName));
            IsSupplyPresenceControled = bool.Parse(reader.ReadElementString(IsSupplyPresenceControledPropertyName));
            IsCaseOpeningControled = bool.Parse(reader.ReadElementString(IsCaseOpeningControledPropertyName));

            SupplyControlTimeSeconds = byte.Parse(reader.ReadElementString(SupplyControlTimeSecondsPropertyName));
            DischargeVoltage = float.Parse(reader.ReadElementString(DischargeVoltagePropertyName), CultureInfo.InvariantCulture);
            DischargeTimeSeconds = byte.Parse(reader.ReadElementString(DischargeTimeSecondsPropertyName));
            GprsPingTimerSeconds = ushort.Parse(reader.ReadElementString(GprsPingTimerSecondsPropertyName));

            // When none of the jamming elements are present, ReadElementString throws without
            // consuming anything, so the reader still sits on the next element and the following
            // block can still succeed.
            try
            {
                JammDetectSensivity = ushort.Parse(reader.ReadElementString(JammDetectSensivityPropertyName));
                IsJammDetectEnabled = bool.Parse(reader.ReadElementString(IsJammDetectEnabledPropertyName));
                IsJammDetectSilent = bool.Parse(reader.ReadElementString(IsJammDetectSilentPropertyName));
                IsJammDetectSirenaOn = bool.Parse(reader.ReadElementString(IsJammDetectSirenaOnPropertyName));
                IsJammDetectLampa1On = bool.Parse(reader.ReadElementString(IsJammDetectLampa1OnPropertyName)); 
            }
            catch
            {
                // Any failure in this block resets all five jamming values, including ones already
                // read, and shows a message box.
                JammDetectSensivity = 0;
                IsJammDetectEnabled = false;
                IsJammDetectSilent = false;
                IsJammDetectSirenaOn = false;
                IsJammDetectLampa1On = false;
                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Общие настройки: Определение радиопомехи GSM'", "Ошибка при чтении параметров конфигурации");
            }
            // The zone, section and sound-alert elements are written after the jamming ones and
            // are read last.
            try
            {   
                IsSupplyVoltageZoneNum = ushort.Parse(reader.ReadElementString("IsSupplyVoltageZoneNum"));
                IsSupplyVoltageSectionNum = ushort.Parse(reader.ReadElementString("IsSupplyVoltageSectionNum"));
                IsSupplyPresenceZoneNum = ushort.Parse(reader.ReadElementString("IsSupplyPresenceZoneNum"));
                IsSupplyPresenceSectionNum = ushort.Parse(reader.ReadElementString("IsSupplyPresenceSectionNum"));
                IsCaseOpeningZoneNum = ushort.Parse(reader.ReadElementString("IsCaseOpeningZoneNum"));
                IsCaseOpeningSectionNum = ushort.Parse(reader.ReadElementString("IsCaseOpeningSectionNum"));
                IsSoundAlertWhenLowBattery = bool.Parse(reader.ReadElementString("IsSoundAlertWhenLowBattery"));
                IsSoundAlertAlarm220V = bool.Parse(reader.ReadElementString("IsSoundAlertAlarm220V"));
                IsSoundAlertTamper = bool.Parse(reader.ReadElementString("IsSoundAlertTamper"));
                IsSoundAlertWhenNoConnection = bool.Parse(reader.ReadElementString("IsSoundAlertWhenNoConnection"));
            }
            catch
            {
                // These defaults differ from the jamming block: zone kind and section become 1,
                // and every sound alert is enabled.
                IsSupplyVoltageZoneNum = 1;
                IsSupplyVoltageSectionNum = 1;
                IsSupplyPresenceZoneNum = 1;
                IsSupplyPresenceSectionNum = 1;
                IsCaseOpeningZoneNum = 1;
                IsCaseOpeningSectionNum = 1;
                IsSoundAlertWhenLowBattery = true;
                IsSoundAlertAlarm220V = true;
                IsSoundAlertTamper = true;
                IsSoundAlertWhenNoConnection = true;
                System.Windows.MessageBox.Show("Отсуствуют некоторые параметры в закладке 'Общие настройки'", "Ошибка при чтении параметров конфигурации");
            }

        }

        /// <summary>
        /// Writes every element unconditionally, so a file saved here satisfies all three read
        /// blocks.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString(IdPropertyName, Id.ToString());
            writer.WriteElementString(PasswordPropertyName, Password.ToString());
            writer.WriteElementString(NumberPropertyName, Number.ToString());
            
            writer.WriteElementString(IsSupplyVoltageControledPropertyName, IsSupplyVoltageControled.ToString());
            writer.WriteElementString(IsSupplyPresenceControledPropertyName, IsSupplyPresenceControled.ToString());
            writer.WriteElementString(IsCaseOpeningControledPropertyName, IsCaseOpeningControled.ToString());

            writer.WriteElementString(SupplyControlTimeSecondsPropertyName, SupplyControlTimeSeconds.ToString());
            // Pairs with the invariant-culture parse in ReadXml.
            writer.WriteElementString(DischargeVoltagePropertyName, DischargeVoltage.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString(DischargeTimeSecondsPropertyName, DischargeTimeSeconds.ToString());
            writer.WriteElementString(GprsPingTimerSecondsPropertyName, GprsPingTimerSeconds.ToString());

            writer.WriteElementString(JammDetectSensivityPropertyName, JammDetectSensivity.ToString());
            writer.WriteElementString(IsJammDetectEnabledPropertyName, IsJammDetectEnabled.ToString());
            writer.WriteElementString(IsJammDetectSilentPropertyName, IsJammDetectSilent.ToString());
            writer.WriteElementString(IsJammDetectSirenaOnPropertyName, IsJammDetectSirenaOn.ToString());
            writer.WriteElementString(IsJammDetectLampa1OnPropertyName, IsJammDetectLampa1On.ToString());

            // These names are literals rather than constants, so they must be kept identical to
            // the ones in ReadXml by hand.
            writer.WriteElementString("IsSupplyVoltageZoneNum", IsSupplyVoltageZoneNum.ToString());
            writer.WriteElementString("IsSupplyVoltageSectionNum", IsSupplyVoltageSectionNum.ToString());
            writer.WriteElementString("IsSupplyPresenceZoneNum", IsSupplyPresenceZoneNum.ToString());
            writer.WriteElementString("IsSupplyPresenceSectionNum", IsSupplyPresenceSectionNum.ToString());
            writer.WriteElementString("IsCaseOpeningZoneNum", IsCaseOpeningZoneNum.ToString());
            writer.WriteElementString("IsCaseOpeningSectionNum", IsCaseOpeningSectionNum.ToString());
            writer.WriteElementString("IsSoundAlertWhenLowBattery", IsSoundAlertWhenLowBattery.ToString());
            writer.WriteElementString("IsSoundAlertAlarm220V", IsSoundAlertAlarm220V.ToString());
            writer.WriteElementString("IsSoundAlertTamper", IsSoundAlertTamper.ToString());
            writer.WriteElementString("IsSoundAlertWhenNoConnection", IsSoundAlertWhenNoConnection.ToString());
        }

        #endregion
    }
}
