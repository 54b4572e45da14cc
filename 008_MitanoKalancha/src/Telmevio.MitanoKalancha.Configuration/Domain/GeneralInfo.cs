/*
 * Holds device-wide general settings and stores them as a flat run of child elements, named by the
 * constants or by literals. ReadXml walks the elements in exactly the order WriteXml emits them,
 * because each ReadElementString call asks for the next element by name. The leading fields are
 * mandatory, and any gap there throws to the caller; Password and CsdPingTimerMinutes are accepted
 * when present, but their values are discarded. The three trailing groups each sit in a try block,
 * so a file without them still loads, with fixed defaults and one message box per missing group.
 * Voltages use the invariant culture on both sides, so files move between locales.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;

namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    /// <summary>
    /// Общая информация об устройстве
    /// </summary>
    public class GeneralInfo : IXmlSerializable
    {
        #region Constants
        /// <summary>Имя свойства: Id</summary>
        public const string IdPropertyName = "Id";
        /// <summary>Имя свойства: Password</summary>
        public const string PasswordPropertyName = "Password";
        /// <summary>Имя свойства: Number</summary>
        public const string NumberPropertyName = "Number";
        /// <summary>Имя свойства: IsSupplyPresenceControled</summary>
        public const string IsSupplyPresenceControledPropertyName = "IsSupplyPresenceControlled";
        /// <summary>Имя свойства: IsCaseOpeningControled</summary>
        public const string IsCaseOpeningControledPropertyName = "IsCaseOpeningControlled";
        /// <summary>Имя свойства: IsSoundAlertWhenArmDisarm</summary>
        public const string IsSoundAlertWhenArmDisarmPropertyName = "IsSoundAlertWhenArmDisarm";
        /// <summary>Имя свойства: SupplyControlTimeSeconds</summary>
        public const string SupplyControlTimeSecondsPropertyName = "SupplyControlTimeSeconds";
        /// <summary>Имя свойства: GprsPingTimerSeconds</summary>
        public const string GprsPingTimerSecondsPropertyName = "GprsPingTimerSeconds";
        /// <summary>Имя свойства: CsdPingTimerMinutes</summary>
        public const string CsdPingTimerMinutesPropertyName = "CsdPingTimerMinutes";

        /// <summary>
        /// These constants name the jamming-detection elements, and ReadXml and WriteXml both use
        /// them; changing a value renames the element on write and sends older files into that
        /// group's catch on read.
        /// </summary>
        public const string JammDetectSensivityPropertyName = "JammDetectSensivity";
        public const string IsJammDetectEnabledPropertyName = "IsJammDetectEnabled";
        public const string IsJammDetectSilentPropertyName = "IsJammDetectSilent";
        public const string IsJammDetectSirenaOnPropertyName = "IsJammDetectSirenaOn";
        public const string IsJammDetectLampa1OnPropertyName = "IsJammDetectLampa1On";
        public const string IsJammDetectLampa2OnPropertyName = "IsJammDetectLampa2On";

        #endregion
        #region Properties
        /// <summary>Идентификатор</summary>
        public uint Id
        {
            // Id is read from the first element with uint.Parse, so a negative or non-numeric
            // value aborts the whole load.
            get; set;
        }
        /// <summary>Номер объекта, 2 байта</summary>
        public ushort Number
        {
            // Number is parsed with ushort.Parse, so values above 65535 throw out of ReadXml; this
            // field is not inside any try block.
            get; set;
        }
        /// <summary>Наличие радиопомехи GSM</summary>
        public bool IsJammDetectEnabled
        {
            get; set;
        }
        /// <summary>Тихая тревога при обнаружении радиопомехи</summary>
        public bool IsJammDetectSilent
        {
            get; set;
        }
        /// <summary>Включить сирену при обнаружении радиопомехи</summary>
        public bool IsJammDetectSirenaOn
        {
            get; set;
        }
        /// <summary>Включить лампу 1 при обнаружении радиопомехи</summary>
        public bool IsJammDetectLampa1On
        {
            get; set;
        }
        /// <summary>Включить лампу 2 при обнаружении радиопомехи</summary>
        public bool IsJammDetectLampa2On
        {
            get; set;
        }
        /// <summary>Чувствительность детектора радиопомехи</summary>
        public ushort JammDetectSensivity
        {
            // JammDetectSensivity is reset to 0, together with the other jamming flags, when any
            // element of that group cannot be read.
            get; set;
        }
        /// <summary>Количество срабатываний для блокировки ДПЛС</summary>
        public ushort SensorConfigurationAlarmCount { get; set; }
        /// <summary>Таймаут автоблокировке ДПЛС</summary>
        public ushort SensorConfigurationBlockTime { get; set; }
        /// <summary>Таймаут авторазблокировке ДПЛС</summary>
        public ushort SensorConfigurationUnblockTime { get; set; }
        /// <summary>Контроль разряда батареи 1</summary>
        public bool IsSupplyVoltageControlled1 { get; set; }
        /// <summary>Зона "Разряд батареи 1"</summary>
        public ushort IsSupplyVoltageZoneNum1 { get; set; }
        /// <summary>Раздел "Разряд батареи 1"</summary>
        public ushort IsSupplyVoltageSectionNum1 { get; set; }
        /// <summary>Напряжение разряда батареи 1</summary>
        public float DischargeVoltage1 { get; set; }
        /// <summary>Время для начала контроля разряда батареи 1</summary>
        public byte DischargeTimeSeconds1 { get; set; }
        /// <summary>Контроль разряда батареи 2</summary>        
        public bool IsSupplyVoltageControlled2 { get; set; }
        /// <summary>Зона "Разряд батареи 2"</summary>
        public ushort IsSupplyVoltageZoneNum2 { get; set; }
        /// <summary>Раздел "Разряд батареи 2"</summary>
        public ushort IsSupplyVoltageSectionNum2 { get; set; }
        /// <summary>Напряжение разряда батареи 2</summary>
        public float DischargeVoltage2 { get; set; }
        /// <summary>Время для начала контроля разряда батареи 2</summary>
        public byte DischargeTimeSeconds2 { get; set; }
        /// <summary>Контроль наличия питания</summary>
        public bool IsSupplyPresenceControlled { get; set; }
        /// <summary>Зона "Контроль наличия питания"</summary>
        public ushort IsSupplyPresenceZoneNum { get; set; }
        /// <summary>Раздел "Контроль наличия питания"</summary>
        public ushort IsSupplyPresenceSectionNum { get; set; }
        /// <summary>Контроль вскрытия корпуса</summary>
        public bool IsCaseOpeningControlled { get; set; }
        /// <summary>Зона "Контроль вскрытия корпуса"</summary>
        public ushort IsCaseOpeningZoneNum { get; set; }
        /// <summary>Раздел "Контроль вскрытия корпуса"</summary>
        public ushort IsCaseOpeningSectionNum { get; set; }
        /// <summary>Тревожный звуковой оповещатель при низком напряжении аккумуляторной батареи 1</summary>
        public bool IsSoundAlertWhenLowBattery1 { get; set; }
        /// <summary>Тревожный звуковой оповещатель при низком напряжении аккумуляторной батареи 2</summary>
        public bool IsSoundAlertWhenLowBattery2 { get; set; }
        /// <summary>Тревожный звуковой оповещатель при выключении 220В</summary>
        public bool IsSoundAlertAlarm220V { get; set; }
        /// <summary>Не взводить, если оповещение 220В</summary>
        public bool NotArmedIfAlarm220V { get; set; }
        /// <summary>Тревожный звуковой оповещатель вскрытия корпуса</summary>
        public bool IsSoundAlertTamper { get; set; }
        /// <summary>Тревожный звуковой оповещатель при изменении режима охраны</summary>
        public bool IsSoundAlertWhenArmDisarm { get; set; }
        /// <summary>Тревожный звуковой оповещатель при отсутствии GSM-соединения</summary>
        public bool IsSoundAlertWhenNoConnection { get; set; }
        /// <summary> Время контроля пропадания напряжения 220В.
        /// Если =255 то никогда. Если =0, то минуту</summary>
        public byte SupplyControlTimeSeconds { get; set; }
        /// <summary>Таймаут отправки tcp-пакетов</summary>
        public ushort GprsPingTimerSeconds { get; set; }
        #endregion
        #region IXmlSerializable Members
        /// <summary>Schema проперти, не используется</summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>Чтение из Xml</summary>
        /// <param name="reader">XmlReader</param>
        public void ReadXml(XmlReader reader)
        {
            // Id must be the first child; ReadElementString checks the name before consuming
            // anything, so a different first element throws XmlException.
            Id = uint.Parse(reader.ReadElementString(IdPropertyName));
            // Password is optional and only checked by name; its value is consumed and dropped,
            // and WriteXml never writes it, so re-saving a file removes it.
            if (reader.Name == PasswordPropertyName)
            {
                reader.ReadElementString(PasswordPropertyName); // read, don't save
            }
            // Number directly follows Id or the skipped Password; a missing Number throws, because
            // this read is not guarded.
            Number = ushort.Parse(reader.ReadElementString(NumberPropertyName));

            // bool.Parse accepts "True" and "False" in any letter case, which covers the
            // bool.ToString output that WriteXml produces.
            IsSupplyVoltageControlled1 = bool.Parse(reader.ReadElementString("IsSupplyVoltageControlled1"));
            IsSupplyVoltageControlled2 = bool.Parse(reader.ReadElementString("IsSupplyVoltageControlled2"));
            // The element name is the constant's value, not its identifier, so the XML tag follows
            // the spelling stored in the constant.
            IsSupplyPresenceControlled = bool.Parse(reader.ReadElementString(IsSupplyPresenceControledPropertyName));
            IsCaseOpeningControlled = bool.Parse(reader.ReadElementString(IsCaseOpeningControledPropertyName));
            IsSoundAlertWhenArmDisarm = bool.Parse(reader.ReadElementString(IsSoundAlertWhenArmDisarmPropertyName));
            // byte.Parse rejects anything above 255, so 255 is the largest value the file may hold
            // here.
            SupplyControlTimeSeconds = byte.Parse(reader.ReadElementString(SupplyControlTimeSecondsPropertyName));
            // The invariant culture makes "11.5" parse the same on a machine whose local decimal
            // separator is a comma, matching the invariant ToString in WriteXml.
            DischargeVoltage1 = float.Parse(reader.ReadElementString("DischargeVoltage1"), CultureInfo.InvariantCulture);
            // The integer fields use the current culture, which makes no difference for plain
            // digit strings such as "30".
            DischargeTimeSeconds1 = byte.Parse(reader.ReadElementString("DischargeTimeSeconds1"));
            DischargeVoltage2 = float.Parse(reader.ReadElementString("DischargeVoltage2"), CultureInfo.InvariantCulture);
            DischargeTimeSeconds2 = byte.Parse(reader.ReadElementString("DischargeTimeSeconds2"));
            // This is the last mandatory element; everything after it is either optional or
            // guarded.
            GprsPingTimerSeconds = ushort.Parse(reader.ReadElementString(GprsPingTimerSecondsPropertyName));
            // CsdPingTimerMinutes is optional and discarded like Password, and WriteXml does not
            // write it back.
            if (reader.Name == CsdPingTimerMinutesPropertyName)
            {
                reader.ReadElementString(CsdPingTimerMinutesPropertyName); // read, don't save
            }
            // Any failure among the six jamming elements resets all six, including those already
            // parsed: if the sensitivity reads as 3 but IsJammDetectEnabled is missing, the
            // sensitivity ends up 0. ReadElementString throws on a name mismatch before it moves,
            // so a file lacking the whole group leaves the reader on the next group's first
            // element.
            try
            {
                JammDetectSensivity = ushort.Parse(reader.ReadElementString(JammDetectSensivityPropertyName));
                IsJammDetectEnabled = bool.Parse(reader.ReadElementString(IsJammDetectEnabledPropertyName));
                IsJammDetectSilent = bool.Parse(reader.ReadElementString(IsJammDetectSilentPropertyName));
                IsJammDetectSirenaOn = bool.Parse(reader.ReadElementString(IsJammDetectSirenaOnPropertyName));
                IsJammDetectLampa1On = bool.Parse(reader.ReadElementString(IsJammDetectLampa1OnPropertyName));
                IsJammDetectLampa2On = bool.Parse(reader.ReadElementString(IsJammDetectLampa2OnPropertyName));

            }
            catch
            {
                JammDetectSensivity = 0;
                IsJammDetectEnabled = false;
                IsJammDetectSilent = false;
                IsJammDetectSirenaOn = false;
                IsJammDetectLampa1On = false;
                IsJammDetectLampa2On = false;
                // After the defaults are set, the user is told once, and reading goes on with the
                // next group instead of returning.
                MessageBox.Show("Отсуствуют параметры в закладке 'Общие настройки: Определение радиопомехи GSM'", "Ошибка при чтении параметров конфигурации");
            }

           
            // The three sensor-blocking values are all-or-nothing in the same way, and a failure
            // resets all three to 0, so a file that has only the first of them still loses it.
            try
            {
                SensorConfigurationAlarmCount = ushort.Parse(reader.ReadElementString("SensorConfigurationAlarmCount"));
                SensorConfigurationBlockTime = ushort.Parse(reader.ReadElementString("SensorConfigurationBlockTime"));
                SensorConfigurationUnblockTime = ushort.Parse(reader.ReadElementString("SensorConfigurationUnblockTime"));
            }
            catch
            {
                SensorConfigurationAlarmCount = 0;
                SensorConfigurationBlockTime = 0;
                SensorConfigurationUnblockTime = 0;
                MessageBox.Show("Отсуствуют параметры в закладке 'Шлейфы: Параметры блокировки ШС'", "Ошибка при чтении параметров конфигурации");
            }

            // This group holds the zone and section numbers plus the alert flags, read in the same
            // order WriteXml writes them.
            try
            {
                IsSupplyVoltageZoneNum1 = ushort.Parse(reader.ReadElementString("IsSupplyVoltageZoneNum1"));
                IsSupplyVoltageSectionNum1 = ushort.Parse(reader.ReadElementString("IsSupplyVoltageSectionNum1"));

                IsSupplyVoltageZoneNum2 = ushort.Parse(reader.ReadElementString("IsSupplyVoltageZoneNum2"));
                IsSupplyVoltageSectionNum2 = ushort.Parse(reader.ReadElementString("IsSupplyVoltageSectionNum2"));

                IsSupplyPresenceZoneNum = ushort.Parse(reader.ReadElementString("IsSupplyPresenceZoneNum"));
                IsSupplyPresenceSectionNum = ushort.Parse(reader.ReadElementString("IsSupplyPresenceSectionNum"));

                IsCaseOpeningZoneNum = ushort.Parse(reader.ReadElementString("IsCaseOpeningZoneNum"));
                IsCaseOpeningSectionNum = ushort.Parse(reader.ReadElementString("IsCaseOpeningSectionNum"));

                IsSoundAlertWhenLowBattery1 = bool.Parse(reader.ReadElementString("IsSoundAlertWhenLowBattery1"));
                IsSoundAlertWhenLowBattery2 = bool.Parse(reader.ReadElementString("IsSoundAlertWhenLowBattery2"));

                IsSoundAlertAlarm220V = bool.Parse(reader.ReadElementString("IsSoundAlertAlarm220V"));
                IsSoundAlertTamper = bool.Parse(reader.ReadElementString("IsSoundAlertTamper"));
                IsSoundAlertWhenNoConnection = bool.Parse(reader.ReadElementString("IsSoundAlertWhenNoConnection"));

                // NotArmedIfAlarm220V closes the group, so a file that stops anywhere inside the
                // group takes the catch defaults for every field in it.
                NotArmedIfAlarm220V = bool.Parse(reader.ReadElementString("NotArmedIfAlarm220V"));

            }
            catch (Exception)
            {
                // These defaults are not zeros: every zone and section becomes 1 except battery
                // 2's zone, which becomes 2, and every alert flag, including NotArmedIfAlarm220V,
                // becomes true; values parsed before the failure are overwritten as well.
                IsSupplyVoltageZoneNum1 = 1;
                IsSupplyVoltageSectionNum1 = 1;
                IsSupplyVoltageZoneNum2 = 2;
                IsSupplyVoltageSectionNum2 = 1;
                IsSupplyPresenceZoneNum = 1;
                IsSupplyPresenceSectionNum = 1;
                IsCaseOpeningZoneNum = 1;
                IsCaseOpeningSectionNum = 1;
                IsSoundAlertWhenLowBattery1 = true;
                IsSoundAlertWhenLowBattery2 = true;
                IsSoundAlertAlarm220V = true;
                IsSoundAlertTamper = true;
                IsSoundAlertWhenNoConnection = true;

                NotArmedIfAlarm220V = true;

                MessageBox.Show("Отсуствуют некоторые параметры в закладке 'Общие настройки'", "Ошибка при чтении параметров конфигурации");
            }
        }
        /// <summary>Запись в Xml</summary>
        /// <param name="writer">XmlWriter</param>
        public void WriteXml(XmlWriter writer)
        {
            // Element order mirrors ReadXml one-to-one, so a new element must go at the position
            // where ReadXml reads it, or every element after it falls out of step.
            writer.WriteElementString(IdPropertyName, Id.ToString());            
            writer.WriteElementString(NumberPropertyName, Number.ToString());
            writer.WriteElementString("IsSupplyVoltageControlled1", IsSupplyVoltageControlled1.ToString());
            writer.WriteElementString("IsSupplyVoltageControlled2", IsSupplyVoltageControlled2.ToString());
            writer.WriteElementString(IsSupplyPresenceControledPropertyName, IsSupplyPresenceControlled.ToString());
            writer.WriteElementString(IsCaseOpeningControledPropertyName, IsCaseOpeningControlled.ToString());
            writer.WriteElementString(IsSoundAlertWhenArmDisarmPropertyName, IsSoundAlertWhenArmDisarm.ToString());
            writer.WriteElementString(SupplyControlTimeSecondsPropertyName, SupplyControlTimeSeconds.ToString());

            // The invariant culture keeps the decimal point independent of the machine's locale,
            // so a value of 11.5 is always written as "11.5".
            writer.WriteElementString("DischargeVoltage1", DischargeVoltage1.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("DischargeTimeSeconds1", DischargeTimeSeconds1.ToString());
            writer.WriteElementString("DischargeVoltage2", DischargeVoltage2.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("DischargeTimeSeconds2", DischargeTimeSeconds2.ToString());

            // GprsPingTimerSeconds goes straight before the jamming group, and no
            // CsdPingTimerMinutes element is emitted between them.
            writer.WriteElementString(GprsPingTimerSecondsPropertyName, GprsPingTimerSeconds.ToString());



            // All three optional groups are always written, so a file produced here never takes
            // the default-and-message paths in ReadXml.
            writer.WriteElementString(JammDetectSensivityPropertyName, JammDetectSensivity.ToString());
            writer.WriteElementString(IsJammDetectEnabledPropertyName, IsJammDetectEnabled.ToString());
            writer.WriteElementString(IsJammDetectSilentPropertyName, IsJammDetectSilent.ToString());
            writer.WriteElementString(IsJammDetectSirenaOnPropertyName, IsJammDetectSirenaOn.ToString());
            writer.WriteElementString(IsJammDetectLampa1OnPropertyName, IsJammDetectLampa1On.ToString());
            // The jamming group is written in the sequence ReadXml's first try block reads it: the
            // sensitivity, then the five flags.
            writer.WriteElementString(IsJammDetectLampa2OnPropertyName, IsJammDetectLampa2On.ToString());


            writer.WriteElementString("SensorConfigurationAlarmCount", SensorConfigurationAlarmCount.ToString());
            writer.WriteElementString("SensorConfigurationBlockTime", SensorConfigurationBlockTime.ToString());
            // These three come before the zone and section numbers, matching the order of the two
            // remaining try blocks in ReadXml.
            writer.WriteElementString("SensorConfigurationUnblockTime", SensorConfigurationUnblockTime.ToString());

            // The zone and section pairs are written in the order battery 1, battery 2, supply
            // presence and case opening, matching the reads in the last try block.
            writer.WriteElementString("IsSupplyVoltageZoneNum1", IsSupplyVoltageZoneNum1.ToString());
            writer.WriteElementString("IsSupplyVoltageSectionNum1", IsSupplyVoltageSectionNum1.ToString());

            writer.WriteElementString("IsSupplyVoltageZoneNum2", IsSupplyVoltageZoneNum2.ToString());
            writer.WriteElementString("IsSupplyVoltageSectionNum2", IsSupplyVoltageSectionNum2.ToString());

            writer.WriteElementString("IsSupplyPresenceZoneNum", IsSupplyPresenceZoneNum.ToString());
            writer.WriteElementString("IsSupplyPresenceSectionNum", IsSupplyPresenceSectionNum.ToString());

            writer.WriteElementString("IsCaseOpeningZoneNum", IsCaseOpeningZoneNum.ToString());
            writer.WriteElementString("IsCaseOpeningSectionNum", IsCaseOpeningSectionNum.ToString());

            writer.WriteElementString("IsSoundAlertWhenLowBattery1", IsSoundAlertWhenLowBattery1.ToString());
            writer.WriteElementString("IsSoundAlertWhenLowBattery2", IsSoundAlertWhenLowBattery2.ToString());

            writer.WriteElementString("IsSoundAlertAlarm220V", IsSoundAlertAlarm220V.ToString());
            writer.WriteElementString("IsSoundAlertTamper", IsSoundAlertTamper.ToString());
            writer.WriteElementString("IsSoundAlertWhenNoConnection", IsSoundAlertWhenNoConnection.ToString());

            // This is the final element, and ReadXml expects nothing after it.
            writer.WriteElementString("NotArmedIfAlarm220V", NotArmedIfAlarm220V.ToString());
        }
        #endregion
    }   
}
