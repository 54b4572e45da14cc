using System;
using System.Linq.Expressions;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.SdzV3.Configuration.Domain {
	public class GeneralInfo : IXmlSerializable {
		#region Property ID
		/// <summary>
		/// ID контроллера
		/// </summary>
		public UInt16 Id { get; set; }
		#endregion
		#region Property PrimaryServerIP
		/// <summary>
		/// IP-адрес основного сервера
		/// </summary>
		public IPAddress PrimaryServerIP { get; set; }
		#endregion
		#region Property PrimaryServerPort
		/// <summary>
		/// Порт основного сервера
		/// </summary>
		public UInt16 PrimaryServerPort { get; set; }
		#endregion
		#region Property SecondaryServerIP
		/// <summary>
		/// IP-адрес резервного сервера
		/// </summary>
		public IPAddress SecondaryServerIP { get; set; }
		#endregion
		#region Property SecondaryServerPort
		/// <summary>
		/// Порт резервного сервера
		/// </summary>
		public UInt16 SecondaryServerPort { get; set; }
		#endregion
		#region Property SimApn
		/// <summary>
		/// Имя точки доступа для использования сети
		/// </summary>
		public string SimApn { get; set; }
		#endregion
		#region Property SimLogin
		/// <summary>
		/// Имя пользователя для подключения к точке доступа
		/// </summary>
		public string SimLogin { get; set; }
		#endregion
		#region Property SimPassword
		/// <summary>
		/// Пароль для подключения к точке доступа
		/// </summary>
		public string SimPassword { get; set; }
		#endregion
		#region Property GPSLatHi
		/// <summary>
		/// Старщий регистр широты
		/// </summary>
		public UInt16 GPSLatHi { get; set; }
		#endregion
		#region Property GPSLatLow
		/// <summary>
		/// Младащий регистр широты
		/// </summary>
		public UInt16 GPSLatLow { get; set; }
		#endregion
		#region Property GPSLongHi
		/// <summary>
		/// Старщий регистр долготы
		/// </summary>
		public UInt16 GPSLongHi { get; set; }
		#endregion
		#region Property GPSLongLow
		/// <summary>
		/// Младащий регистр долготы
		/// </summary>
		public UInt16 GPSLongLow { get; set; }
		#endregion
		#region Property SendRetryCount
		/// <summary>
		/// Количество попыток отправки кадра через GSM канал
		/// </summary>
		public UInt16 SendRetryCount { get; set; }
		#endregion
		#region Property SendRetryInterval
		/// <summary>
		/// Интервал между попытками отпраки кадра через GSM канал
		/// </summary>
		public UInt16 SendRetryInterval { get; set; }
		#endregion
		#region Property LowPingBatteryLvl
		/// <summary>
		/// Уровень батареи, ниже которого функция пинга запрещена
		/// </summary>
		public UInt16 LowPingBatteryLvl { get; set; }
		#endregion
		#region Property PingInterval
		/// <summary>
		/// Интервал между PING кадрами
		/// </summary>
		public UInt16 PingInterval { get; set; }
		#endregion
		#region Property HighDataCollectingBatteryLvl
		/// <summary>
		/// Уровень батареи выше которого возможен сбор данных
		/// </summary>
		public UInt16 HighDataCollectingBatteryLvl { get; set; }
		#endregion
		#region Property FrameCollectingInterval
		/// <summary>
		/// Интервал в секундах между сбором и отсылкой кадров
		/// </summary>
		public UInt16 FrameCollectingInterval { get; set; }
		#endregion
		#region Property DataCollectingInterval
		/// <summary>
		/// Интервал в секундах, через который происходит сбор данных
		/// </summary>
		public UInt16 DataCollectingInterval { get; set; }
		#endregion
		#region Property DataCollectingPeriod
		/// <summary>
		/// Разница в секундах между последним доступным на контроллере 
		/// значением и последним прочитанным значением. Эта разница, 
		/// поделенная на интервал позволяет определить количество 
		/// значений, которое необходимо прочитать с контроллера
		/// </summary>
		public UInt16 DataCollectingPeriod { get; set; }
		#endregion
		#region Property Shunt
		/// <summary>
		/// Сопротивление шунта
		/// </summary>
		public UInt16 Shunt { get; set; }
		#endregion
		#region Property DoorControlEnable
		/// <summary>
		/// Вкл/выкл контроля открытия двери
		/// </summary>
		public Boolean DoorControlEnable { get; set; }
		#endregion
		#region Property DoorControllerType
		/// <summary>
		/// Тип контроллера открытия двери: 
		/// 0-дискретный нормально закрытый
		/// 1-дискретный нормально открытый
		/// 2-аналоговый с гистерезисом
		/// 3-аналоговый без гистерезиса
		/// </summary>
		public UInt16 DoorControllerType { get; set; }
		#endregion
		#region Property AlarmsEnableMask
		/// <summary>
		/// Разрешение/запрет сигнализации
		/// 0 - запрет сигнализации
		/// 1 - разрешение сигнализации
		/// бит 0-"Аварии общие", бит 1-"Аварии вторичные", бит 2-"Дверь открытa", 
		/// бит 3-Зарезервирован, бит 4-"Пожар", бит 5-"Высокий уровень жидкости", 
		/// бит 6-"Уровень жидкости выше порогового", бит 7-Зарезервирован
		/// </summary>
		public UInt16 AlarmsEnableMask { get; set; }
		#endregion
		#region Property ControlRegister
		/// <summary>
		/// Регистер управления подогревом
		/// </summary>
		public UInt16 ControlRegister { get; set; }
		#endregion
		#region Property ServiceModeEnable
		/// <summary>
		/// Вход и выход из сервисного режима
		/// </summary>
		public UInt16 ServiceModeEnable { get; set; }
		#endregion
		#region Property HighPotentialValue
		/// <summary>
		/// Высокое выходное напряжение в виде double
		/// </summary>
		public Double HighPotentialValue { get; set; }
		#endregion
		#region Property HighPotentialTimePerDay
		/// <summary>
		/// Кол- во минут для высокого выходного напряжения в сутки в виде short
		/// </summary>
		public UInt16 HighPotentialTimePerDay { get; set; }
		#endregion

		public XmlSchema GetSchema() {
			return null;
		}
		public void ReadXml(XmlReader reader) {
			Id = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => Id)));
			PrimaryServerIP = IPAddress.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => PrimaryServerIP)));
			PrimaryServerPort = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => PrimaryServerPort)));
			SecondaryServerIP = IPAddress.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SecondaryServerIP)));
			SecondaryServerPort = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SecondaryServerPort)));
			SimApn = reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SimApn));
			SimLogin = reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SimLogin));
			SimPassword = reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SimPassword));
			GPSLatHi = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GPSLatHi)));
			GPSLatLow = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GPSLatLow)));
			GPSLongHi = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GPSLongHi)));
			GPSLongLow = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GPSLongLow)));

			SendRetryCount = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SendRetryCount)));
			SendRetryInterval = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => SendRetryInterval)));
			LowPingBatteryLvl = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => LowPingBatteryLvl)));
			PingInterval = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => PingInterval)));
			HighDataCollectingBatteryLvl = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => HighDataCollectingBatteryLvl)));
			FrameCollectingInterval = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => FrameCollectingInterval)));
			DataCollectingInterval = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DataCollectingInterval)));
			DataCollectingPeriod = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DataCollectingPeriod)));
			Shunt = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => Shunt)));

			DoorControlEnable = Boolean.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable)));
			DoorControllerType = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType)));
			AlarmsEnableMask = UInt16.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => AlarmsEnableMask)));
		}
		public void WriteXml(XmlWriter writer) {
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => Id), Id.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => PrimaryServerIP), (PrimaryServerIP ?? IPAddress.None).ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => PrimaryServerPort), PrimaryServerPort.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SecondaryServerIP), (SecondaryServerIP ?? IPAddress.None).ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SecondaryServerPort), SecondaryServerPort.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SimApn), SimApn);
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SimLogin), SimLogin);
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SimPassword), SimPassword);
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GPSLatHi), GPSLatHi.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GPSLatLow), GPSLatLow.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GPSLongHi), GPSLongHi.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GPSLongLow), GPSLongLow.ToString());

			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SendRetryCount), SendRetryCount.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => SendRetryInterval), SendRetryInterval.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => LowPingBatteryLvl), LowPingBatteryLvl.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => PingInterval), PingInterval.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => HighDataCollectingBatteryLvl), HighDataCollectingBatteryLvl.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => FrameCollectingInterval), FrameCollectingInterval.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DataCollectingInterval), DataCollectingInterval.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DataCollectingPeriod), DataCollectingPeriod.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => Shunt), Shunt.ToString());

			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable), DoorControlEnable.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType), DoorControllerType.ToString());
			writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => AlarmsEnableMask), AlarmsEnableMask.ToString());
		}
	}
}
