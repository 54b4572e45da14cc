/*
 * Holds a device's general settings: identity, password, number, supply and case monitoring,
 * discharge thresholds, ping timers, GSM jamming detection, loop blocking and sound alerts. It
 * converts them to and from a flat run of XML elements through IXmlSerializable. WriteXml emits
 * the elements in a fixed order and ReadXml consumes them in that same order, so the two methods
 * must change together. The first twelve elements are required. The jamming group, the blocking
 * group and the sound-alert pair are each read inside their own try block, so a file lacking a
 * group still loads, with zero and false for that group.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;
using System.Windows;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
	public class GeneralInfo : IXmlSerializable
	{
		/// <summary>
		/// Element names shared by ReadXml and WriteXml; the blocking and sound-alert elements use
		/// inline string literals instead, which must match between the two methods.
		/// </summary>
		public const string IdPropertyName = "Id";
		public const string PasswordPropertyName = "Password";
		public const string NumberPropertyName = "Number";
		public const string IsSupplyVoltageControledPropertyName = "IsSupplyVoltageControled";
		public const string IsSupplyPresenceControledPropertyName = "IsSupplyPresenceControled";
		public const string IsCaseOpeningControledPropertyName = "IsCaseOpeningControled";
		public const string IsSoundAlertWhenArmDisarmPropertyName = "IsSoundAlertWhenArmDisarm";
		public const string SupplyControlTimeSecondsPropertyName = "SupplyControlTimeSeconds";
		public const string DischargeVoltagePropertyName = "DischargeVoltage";
		public const string DischargeTimeSecondsPropertyName = "DischargeTimeSeconds";
		public const string GprsPingTimerSecondsPropertyName = "GprsPingTimerSeconds";
		public const string CsdPingTimerMinutesPropertyName = "CsdPingTimerMinutes";
	    public const string IsJammDetectLampa2OnPropertyName = "IsJammDetectLampa2On";
	    public const string IsJammDetectLampa1OnPropertyName = "IsJammDetectLampa1On";
	    public const string IsJammDetectSirenaOnPropertyName = "IsJammDetectSirenaOn";
	    public const string IsJammDetectSilentPropertyName = "IsJammDetectSilent";
	    public const string IsJammDetectEnabledPropertyName = "IsJammDetectEnabled";
	    public const string JammDetectSensivityPropertyName = "JammDetectSensivity";

	    #region Properties

		public uint Id { get; set; }

		public uint Password { get; set; }

		public ushort Number { get; set; }

        public bool IsJammDetectEnabled { get; set; }

        public bool IsJammDetectSilent { get; set; }

        public bool IsJammDetectSirenaOn { get; set; }

        public bool IsJammDetectLampa1On { get; set; }

        public bool IsJammDetectLampa2On { get; set; }

        public ushort JammDetectSensivity { get; set; }

	    /// <summary>
	    /// Кол-во срабатываний для перехода в состояние блокировки
	    /// </summary>
	    public ushort SensorConfigurationAlarmCount { get; set; }

	    /// <summary>
	    /// Время нахождения в состоянии блокировки
	    /// </summary>
	    public ushort SensorConfigurationBlockTime { get; set; }

	    /// <summary>
	    /// Время бездействия для снятия блокировки
	    /// </summary>
	    public ushort SensorConfigurationUnblockTime { get; set; }

        public bool IsSupplyVoltageControled { get; set; }

		public bool IsSupplyPresenceControled { get; set; }

		public bool IsCaseOpeningControled { get; set; }

		public bool IsSoundAlertTamper { get; set; }

		public bool IsSoundAlertWhenArmDisarm { get; set; }

		public bool IsSoundAlertWhenNoConnection { get; set; }

		/// <summary>
		/// Being a byte this holds 0 to 255, so ReadXml throws OverflowException on text such as
		/// "300"; nothing in ReadXml catches that for this element.
		/// </summary>
		public byte SupplyControlTimeSeconds { get; set; }

		public float DischargeVoltage { get; set; }

		public byte DischargeTimeSeconds { get; set; }

		public ushort GprsPingTimerSeconds { get; set; }

		public ushort CsdPingTimerMinutes { get; set; }

		#endregion

		#region IXmlSerializable implementation

		/// <summary>
		/// No schema is supplied; the element layout is defined only by the order used in ReadXml
		/// and WriteXml.
		/// </summary>
		public XmlSchema GetSchema ()
		{
			return null;
		}

		/// <summary>
		/// Each ReadElementString expects the named element next, returns its text and moves past
		/// it, so a missing, renamed or reordered element in the first twelve throws and aborts the
		/// whole load. Integers are parsed with the current culture, and Boolean.Parse accepts the
		/// "True" and "False" text that bool.ToString writes.
		/// </summary>
		public void ReadXml (XmlReader reader)
		{
			Id = UInt32.Parse(reader.ReadElementString(IdPropertyName));
			Password = UInt32.Parse(reader.ReadElementString(PasswordPropertyName));
			Number = UInt16.Parse(reader.ReadElementString(NumberPropertyName));
			IsSupplyVoltageControled = Boolean.Parse(reader.ReadElementString(IsSupplyVoltageControledPropertyName));
			IsSupplyPresenceControled = Boolean.Parse(reader.ReadElementString(IsSupplyPresenceControledPropertyName));
			IsCaseOpeningControled = Boolean.Parse(reader.ReadElementString(IsCaseOpeningControledPropertyName));
			IsSoundAlertWhenArmDisarm = Boolean.Parse(reader.ReadElementString(IsSoundAlertWhenArmDisarmPropertyName));
			SupplyControlTimeSeconds = Byte.Parse(reader.ReadElementString(SupplyControlTimeSecondsPropertyName));
			// Invariant culture on both read and write keeps the decimal point fixed, so "12.5"
			// round-trips even on a machine whose culture uses a comma separator.
			DischargeVoltage = Single.Parse(reader.ReadElementString(DischargeVoltagePropertyName), CultureInfo.InvariantCulture);
			DischargeTimeSeconds = Byte.Parse(reader.ReadElementString(DischargeTimeSecondsPropertyName));
			GprsPingTimerSeconds = UInt16.Parse(reader.ReadElementString(GprsPingTimerSecondsPropertyName));
			CsdPingTimerMinutes = UInt16.Parse(reader.ReadElementString(CsdPingTimerMinutesPropertyName));

		    #region Определение радиопомехи GSM

		    // The catch takes any exception, so a missing element, a wrong name or bad text in any
		    // of the six resets all six, including values already read before the failure.
		    try
		    {
                // Sensitivity comes before the enabled flag here because WriteXml writes it first;
                // the order of the six lines must stay identical in both methods.
                JammDetectSensivity = UInt16.Parse(reader.ReadElementString(JammDetectSensivityPropertyName));
                IsJammDetectEnabled = Boolean.Parse(reader.ReadElementString(IsJammDetectEnabledPropertyName));
                IsJammDetectSilent = Boolean.Parse(reader.ReadElementString(IsJammDetectSilentPropertyName));
                IsJammDetectSirenaOn = Boolean.Parse(reader.ReadElementString(IsJammDetectSirenaOnPropertyName));
                IsJammDetectLampa1On = Boolean.Parse(reader.ReadElementString(IsJammDetectLampa1OnPropertyName));
                IsJammDetectLampa2On = Boolean.Parse(reader.ReadElementString(IsJammDetectLampa2OnPropertyName));
            }
		    catch
		    {
                JammDetectSensivity = 0;
                IsJammDetectEnabled = false;
                IsJammDetectSilent = false;
                IsJammDetectSirenaOn = false;
                IsJammDetectLampa1On = false;
                IsJammDetectLampa2On = false;
                // After the reset the user sees a message box naming the settings tab whose
                // jamming parameters were absent; loading then continues with the blocking group.
                MessageBox.Show("Отсуствуют параметры в закладке 'Общие настройки: Определение радиопомехи GSM'", "Ошибка при чтении параметров конфигурации");
            }
            #endregion

            #region Блокировка шлейфов

            // Same pattern for loop blocking: any failure among the three counters sets all three
            // to zero and shows a message box naming the loop blocking tab.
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
            #endregion

            // звуковое оповещение о вскрытии и потере связи: в файлах, сохранённых раньше, его нет
            try
            {
                // Only XmlException is caught, so an element that is present but holds non-boolean
                // text raises FormatException and escapes ReadXml, while an absent element falls
                // back to false without any message.
                IsSoundAlertTamper = Boolean.Parse(reader.ReadElementString("IsSoundAlertTamper"));
                IsSoundAlertWhenNoConnection = Boolean.Parse(reader.ReadElementString("IsSoundAlertWhenNoConnection"));
            }
            catch (XmlException)
            {
                IsSoundAlertTamper = false;
                IsSoundAlertWhenNoConnection = false;
            }
        }

		/// <summary>
		/// Writes 23 elements: twelve base settings, six jamming settings, three blocking counters
		/// and two sound-alert flags, in exactly the order ReadXml reads them. Numbers use ToString
		/// with the current culture except DischargeVoltage, and booleans are written as "True" or
		/// "False".
		/// </summary>
		public void WriteXml (XmlWriter writer)
		{
			writer.WriteElementString(IdPropertyName, Id.ToString());
			writer.WriteElementString(PasswordPropertyName, Password.ToString());
			writer.WriteElementString(NumberPropertyName, Number.ToString());
			writer.WriteElementString(IsSupplyVoltageControledPropertyName, IsSupplyVoltageControled.ToString());
			writer.WriteElementString(IsSupplyPresenceControledPropertyName, IsSupplyPresenceControled.ToString());
			writer.WriteElementString(IsCaseOpeningControledPropertyName, IsCaseOpeningControled.ToString());
			writer.WriteElementString(IsSoundAlertWhenArmDisarmPropertyName, IsSoundAlertWhenArmDisarm.ToString());
			writer.WriteElementString(SupplyControlTimeSecondsPropertyName, SupplyControlTimeSeconds.ToString());
			writer.WriteElementString(DischargeVoltagePropertyName, DischargeVoltage.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString(DischargeTimeSecondsPropertyName, DischargeTimeSeconds.ToString());
			writer.WriteElementString(GprsPingTimerSecondsPropertyName, GprsPingTimerSeconds.ToString());
			writer.WriteElementString(CsdPingTimerMinutesPropertyName, CsdPingTimerMinutes.ToString());

		    #region Определение радиопомехи GSM

            // Sensitivity is written ahead of the flags to mirror the read order in ReadXml.
            writer.WriteElementString(JammDetectSensivityPropertyName, JammDetectSensivity.ToString());
            writer.WriteElementString(IsJammDetectEnabledPropertyName, IsJammDetectEnabled.ToString());
		    writer.WriteElementString(IsJammDetectSilentPropertyName, IsJammDetectSilent.ToString());
		    writer.WriteElementString(IsJammDetectSirenaOnPropertyName, IsJammDetectSirenaOn.ToString());
		    writer.WriteElementString(IsJammDetectLampa1OnPropertyName, IsJammDetectLampa1On.ToString());
		    writer.WriteElementString(IsJammDetectLampa2OnPropertyName, IsJammDetectLampa2On.ToString());

		    #endregion

		    #region Блокировка шлейфов

		    // These literal names must stay character-for-character equal to the ones ReadXml
		    // passes to ReadElementString, since no shared constant ties them together.
		    writer.WriteElementString("SensorConfigurationAlarmCount", SensorConfigurationAlarmCount.ToString());
		    writer.WriteElementString("SensorConfigurationBlockTime", SensorConfigurationBlockTime.ToString());
		    writer.WriteElementString("SensorConfigurationUnblockTime", SensorConfigurationUnblockTime.ToString());

		    #endregion

		    // Written last, matching the final read in ReadXml, which tolerates these two being
		    // absent.
		    writer.WriteElementString("IsSoundAlertTamper", IsSoundAlertTamper.ToString());
		    writer.WriteElementString("IsSoundAlertWhenNoConnection", IsSoundAlertWhenNoConnection.ToString());
		}

        #endregion
    }
}
