using System;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.SdzV3.Configuration.Domain
{
	/// <summary>
	/// Текущее состояние
	/// </summary>
	public class CurrentState
	{
		/// <summary>
		/// Уровень заряда аккумулятора
		/// </summary>
		public UInt16 BatteryLvl { get; set; }

		/// <summary>
		/// Напряжение аккумулятора
		/// </summary>
		public UInt16 BatteryVoltage { get; set; }

		/// <summary>
		/// Уровень сигнала модема
		/// </summary>
		public UInt16? GSMLvl { get; set; }

		/// <summary>
		/// Состояние сети
		/// </summary>
		public UInt16 GsmStatus { get; set; }

		/// <summary>
		/// Код последней ошибки сети
		/// </summary>
		public UInt16 LastGsmError { get; set; }

		/// <summary>
		/// Состояния GPRS, CSD и Ethernet
		/// </summary>
		public NetworkTypes NetworkTypesFlags { get; set; }

		/// <summary>
		/// CCID установленной SIM-карты
		/// </summary>
		public String SimCcid { get; set; }

		/// <summary>
		/// Название сети к которой подключен модем
		/// </summary>
		public String SimOperatorName { get; set; }

		/// <summary>
		/// Код напряжения в рельсах
		/// </summary>
		public UInt16 ZpVal { get; set; }

		public Byte ZpvalMinusCount { get; set; }

		public Byte ZpvalPlusCount { get; set; }

        /// <summary>
		/// Напряжение в рельсах
		/// </summary>
		public UInt16 VoltageRail { get; set; }

        public Byte VoltageRailMinusCount { get; set; }

        public Byte VoltageRailPlusCount { get; set; }

        /// <summary>
		/// код сопротивления релс
		/// </summary>
        public UInt16 Drainage { get; set; }

        public Byte DrainageMinusCount { get; set; }

        public Byte DrainagePlusCount { get; set; }

		/// <summary>
		/// Текущее время устройства
		/// </summary>
		public UInt32 CurrentTime { get; set; }

        /// <summary>
		/// Не используются
		/// </summary>
		public UInt32 NextPingTimeout { get; set; }

        /// <summary>
		/// текущее состояние (0-норма 
                              ///         14-авария 
                              ///         15-неисправность)
		/// </summary>
        public UInt16 State { get; set; }

        /// <summary>
		/// для передачи 3 бита:
            /// открыта (1 бит) или закрыта (0 бит) дверь
            /// открыта (1 бит) или закрыта (0 бит) дверь шкафа управления
            /// открыта (1 бит) или закрыта (0 бит) дверь шкафа АБ
		/// </summary>
        public UInt16 IsDoorOpened { get; set; }

        /// <summary>
		/// показания датчика температуры
		/// </summary>
        public Double Temperature { get; set; }

        public UInt16 ControlMask { get; set; }

        /// <summary>
		/// для вкл./выкл. режима работы 
                        /// сервиса по управлению доступом к устройству через USB
		/// </summary>
        public UInt16 ServiceModeEnable { get; set; }
    }
}
