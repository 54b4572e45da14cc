namespace Telmevio.Kip.Configuration.Domain
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Обертка над информацией о состоянии КИП
    /// </summary>
    public class CurrentState
    {
        #region CurrentState
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="CurrentState"/>.
        /// </summary>
        public CurrentState()
        {
            VisibleNodes = new List<LoraNode>();
            PolLineMeasurements = new List<PolLineMeasurePoint>();
        }

        #region Power
        /// <summary>
        /// Уровень заряда батареи
        /// </summary>
        public ushort BatteryLvl { get; set; }

        /// <summary>
        /// Напряжение на батарее
        /// </summary>
        public ushort BatteryVoltage { get; set; }

        /// <summary>
        /// Идет зарядка
        /// </summary>
        public bool IsBatteryCharging { get; set; }
        #endregion Power

        #region LORA
        /// <summary>
        /// RSSI на родителе
        /// </summary>
        public short? LoraParentRssi { get; set; }

        /// <summary>
        /// Мой RSSI
        /// </summary>
        public short? LoraSelfRssi { get; set; }

        /// <summary>
        /// LBT RSSI
        /// </summary>
        public short LoraLbtRssi { get; set; }

        /// <summary>
        /// Last RSSI
        /// </summary>
        public short LoraLastRssi { get; set; }

        /// <summary>
        /// Время последней отправки
        /// </summary>
        public DateTime? LoraLastSendedMessageTime { get; set; }

        /// <summary>
        /// Список видимых узлов
        /// </summary>
        public List<LoraNode> VisibleNodes { get; }
        #endregion LORA

        #region Temperature

        /// <summary>
        /// Температура контроллера
        /// </summary>
        public double Temperature { get; set; }

        #endregion Temperature

        #region DateTime

        /// <summary>
        /// Текущее время контроллера
        /// </summary>
        public DateTime CurrentDateTime { get; set; }

        #endregion DateTime

        #region Status

        /// <summary>
        /// Флаг "Дверь открыта"
        /// </summary>
        public ushort IsDoorOpened { get; set; }

        /// <summary>
        /// Включен сервисный режим
        /// </summary>
        public ushort ServiceModeEnable { get; set; }

        /// <summary>
        /// Состояние контроллера
        /// </summary>
        public ushort DeviceStatus { get; set; }
        #endregion Status

        #region Module 1
        /// <summary>
        /// Тип модуля в слоте №1
        /// </summary>
        public ModuleType? Module1Type { get; set; }

        /// <summary>
        /// Ошибка типа модуля в слоте №1
        /// </summary>
        public bool? Module1TypeFailed { get; set; }
        #endregion Module 1

        #region Module 2
        /// <summary>
        /// Тип модуля в слоте №2
        /// </summary>
        public ModuleType? Module2Type { get; set; }

        /// <summary>
        /// Ошибка типа модуля в слоте №2
        /// </summary>
        public bool? Module2TypeFailed { get; set; }
        #endregion Module 2

        #region Module 3
        /// <summary>
        /// Тип модуля в слоте №3
        /// </summary>
        public ModuleType? Module3Type { get; set; }

        /// <summary>
        /// Ошибка типа модуля в слоте №3
        /// </summary>
        public bool? Module3TypeFailed { get; set; }
        #endregion Module 3

        #region Object ( IMPP )
        /// <summary>
        /// Версия аппаратуры объекта
        /// </summary>
        public ushort MippHwVersion { get; set; }

        /// <summary>
        /// Версия ПО объекта
        /// </summary>
        public ushort MippSwVersion { get; set; }

        /// <summary>
        /// Опорное напряжение встроенного АЦП объекта
        /// </summary>
        public ushort MippInternalAvcc { get; set; }

        /// <summary>
        /// Температура объекта
        /// </summary>
        public short MippTemperature { get; set; }

        /// <summary>
        /// Время последнего измерения
        /// </summary>
        public DateTime? MippLastMeasureTime { get; set; }

        /// <summary>
        /// Состояние БИП
        /// </summary>
        public ushort? MippState { get; set; }

        /// <summary>
        /// Суммарный потенциал канала №1
        /// </summary>
        public short MippSummPotential1 { get; set; }

        /// <summary>
        /// Суммарный потенциал канала №2
        /// </summary>
        public short MippSummPotential2 { get; set; }

        /// <summary>
        /// Поляризационный потенциал канала №1
        /// </summary>
        public short MippPolPotential1 { get; set; }

        /// <summary>
        /// Поляризационный потенциал канала №2
        /// </summary>
        public short MippPolPotential2 { get; set; }

        /// <summary>
        /// Переменный ток 2мА
        /// </summary>
        public short MippCurrentAc2Ma { get; set; }

        /// <summary>
        /// Переменный ток 5мА
        /// </summary>
        public short MippCurrentAc5Ma { get; set; }

        /// <summary>
        /// Постоянный ток 2мА
        /// </summary>
        public short MippCurrentDc2Ma { get; set; }

        /// <summary>
        /// Постоянный ток 5мА
        /// </summary>
        public short MippCurrentDc5Ma { get; set; }

        /// <summary>
        /// Виртуальная земля 1
        /// </summary>
        public ushort MippVirtualGnd1 { get; set; }

        /// <summary>
        /// Виртуальная земля 2
        /// </summary>
        public ushort MippVirtualGnd2 { get; set; }

        /// <summary>
        /// Виртуальная земля 3
        /// </summary>
        public ushort MippVirtualGnd3 { get; set; }

        /// <summary>
        /// Виртуальная земля 4
        /// </summary>
        public ushort MippVirtualGnd4 { get; set; }

        /// <summary>
        /// Виртуальная земля 5
        /// </summary>
        public ushort MippVirtualGnd5 { get; set; }

        /// <summary>
        /// Калибровочный суммарный потенциал канала №1
        /// </summary>
        public short MippCalibrSummPotential1 { get; set; }

        /// <summary>
        /// Калибровочный суммарный потенциал канала №2
        /// </summary>
        public short MippCalibrSummPotential2 { get; set; }

        /// <summary>
        /// Калибровочный постонянный ток 2мА
        /// </summary>
        public short MippCalibrCurrentDc2ma { get; set; }

        /// <summary>
        /// Калибровочный постонянный ток 5мА
        /// </summary>
        public short MippCalibrCurrentDc5ma { get; set; }

        /// <summary>
        /// Корректировка поляризационного потенциала 1
        /// </summary>
        public short MippExtraPol1 { get; set; }

        /// <summary>
        /// Корректировка поляризационного потенциала 2
        /// </summary>
        public short MippExtraPol2 { get; set; }

        /// <summary>
        /// Крутизна поляризационного потенциала 1 – поляризационный потенциал при 400мкА
        /// </summary>
        public short Mipp1PP400 { get; set; }

        /// <summary>
        /// Крутизна поляризационного потенциала 1 – поляризационный потенциал при 800мкА
        /// </summary>
        public short Mipp1PP800 { get; set; }

        /// <summary>
        /// Крутизна поляризационного потенциала 1 – поляризационный потенциал при 1600мкА
        /// </summary>
        public short Mipp1PP1600 { get; set; }

        /// <summary>
        /// Крутизна поляризационного потенциала 2 – поляризационный потенциал при 400мкА
        /// </summary>
        public short Mipp2PP400 { get; set; }

        /// <summary>
        /// Крутизна поляризационного потенциала 2 – поляризационный потенциал при 800мкА
        /// </summary>
        public short Mipp2PP800 { get; set; }

        /// <summary>
        /// Крутизна поляризационного потенциала 2 – поляризационный потенциал при 1600мкА
        /// </summary>
        public short Mipp2PP1600 { get; set; }

        /// <summary>
        /// Пауза перед измерением потенциалов
        /// </summary>
        public short MippPotentialKeyDelay { get; set; }

        #endregion Object ( IMPP )

        #region Camera ( MISK )
        /// <summary>
        /// Версия аппаратуры камеры
        /// </summary>
        public ushort MiskHwVersion { get; set; }

        /// <summary>
        /// Версия ПО камеры
        /// </summary>
        public ushort MiskSwVersion { get; set; }

        /// <summary>
        /// Опорное напряжение встроенного АЦП камеры
        /// </summary>
        public ushort MiskInternalAvcc { get; set; }

        /// <summary>
        /// Температура камеры
        /// </summary>
        public short MiskTemperature { get; set; }

        /// <summary>
        /// Время последнего измерения
        /// </summary>
        public DateTime? MiskLastMeasureTime { get; set; }

        /// <summary>
        /// Состояние БИК
        /// </summary>
        public ushort? MiskState { get; set; }

        /// <summary>
        /// Напряжение канала 1
        /// </summary>
        public ushort MiskChannel1 { get; set; }

        /// <summary>
        /// Напряжение канала 2
        /// </summary>
        public ushort MiskChannel2 { get; set; }

        /// <summary>
        /// Напряжение канала 3
        /// </summary>
        public ushort MiskChannel3 { get; set; }

        #endregion Camera ( MISK )

        #region Battery Monitoring ( ISTE )
        /// <summary>
        /// Версия аппаратуры МСТЭ
        /// </summary>
        public ushort MsteHwVersion { get; set; }

        /// <summary>
        /// Версия ПО МСТЭ
        /// </summary>
        public ushort MsteSwVersion { get; set; }

        /// <summary>
        /// Опорное напряжение встроенного АЦП МСТЭ
        /// </summary>
        public ushort MsteInternalAvcc { get; set; }

        /// <summary>
        /// Температура МСТЭ
        /// </summary>
        public short MsteTemperature { get; set; }

        /// <summary>
        /// Время последнего измерения
        /// </summary>
        public DateTime? MsteLastMeasureTime { get; set; }

        /// <summary>
        /// Состояние МСТЭ
        /// </summary>
        public ushort? MsteState { get; set; }

        /// <summary>
        /// Суммарный ток
        /// </summary>
        public short MsteAmperage { get; set; }

        /// <summary>
        /// Состояние реле
        /// </summary>
        public ushort MsteRelayState { get; set; }

        /// <summary>
        /// Коэффициент корректировки напряжения на землю
        /// </summary>
        public ushort MsteCorrectCoefGnd { get; set; }

        /// <summary>
        /// Коэффициент корректировки измерения тока
        /// </summary>
        public ushort MsteCorrectCoefCurrentMeas { get; set; }

        #endregion Battery Monitoring ( ISTE )

        /// <summary>
        /// Список точек измерения линии поляризации за последний сеанс
        /// </summary>
        public List<PolLineMeasurePoint> PolLineMeasurements { get; }

        #endregion CurrentState
    }
}
