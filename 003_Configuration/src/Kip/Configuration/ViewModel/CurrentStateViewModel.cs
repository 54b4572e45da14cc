using OxyPlot;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Kip.Configuration.Domain;

namespace Telmevio.Kip.Configuration.ViewModel
{
    /// <summary>
    /// ViewModel для состояния
    /// </summary>
    public class CurrentStateViewModel
        : ViewModelBase
    {
        /// <summary>
        /// Состояние
        /// </summary>
        private readonly CurrentState _currentState;

        /// <summary>
        /// Общая информация для преобразований
        /// </summary>
        private readonly GeneralInfo _generalInfo;

        /// <summary>
        /// ViewModel для состояния с общей информацией для преобразований
        /// </summary>
        /// <param name="currentState">Состояние</param>
        /// <param name="generalInfo">Общая информация для преобразований</param>
        public CurrentStateViewModel(CurrentState currentState, GeneralInfo generalInfo)
        {
            _currentState = currentState ?? throw new ArgumentNullException(nameof(currentState));
            _generalInfo = generalInfo;
        }

        /// <summary>
        /// Уровень сигнала [-128 до 127]
        /// </summary>
        public short SignalStrength
            => _currentState.LoraParentRssi ?? 0;

        /// <summary>
        /// Уровень сигнала
        /// </summary>
        public string SignalStrengthText
        {
            get
            {
                if (_currentState.LoraParentRssi == null)
                {
                    return "?";
                }

                try
                {
                    return "Rx:"
                        + _currentState.LoraParentRssi.Value.ToString()
                        + " дБм"
                        + " Tx:"
                        + (_currentState.LoraSelfRssi?.ToString() ?? "?")
                        + " дБм";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Уровень зарядки аккумулятора [0 - 100]
        /// </summary>
        public float BatteryLvl
            => _currentState.BatteryLvl;

        /// <summary>
        /// Уровень зарядки аккумулятора
        /// </summary>
        public string BatteryLvlText
            => $"{_currentState.BatteryLvl}%";

        /// <summary>
        /// Цвет уровня зарядки аккумулятора
        /// </summary>
        public Brush BatteryLvlBrush
        {
            get
            {
                if (_currentState.BatteryLvl >= 40)
                {
                    return new SolidColorBrush(Color.FromRgb(6, 176, 37));
                }

                return Brushes.Red;
            }
        }

        /// <summary>
        /// Напряжение батареи
        /// </summary>
        public string BatteryVoltageText
            => $"{_currentState.BatteryVoltage / 1000.0}В";

        /// <summary>
        /// Время последней передачи сообщения
        /// </summary>
        public string LoraLastSendedMessageTime
            => _currentState.LoraLastSendedMessageTime?.ToString("dd.MM.yy HH:mm:ss") ?? "-";

        /// <summary>
        /// Тип модуля 1 ['МИСК', 'МИПП', 'МСТЭ']
        /// </summary>
        public string Module1Type
            => GetModuleTypeString(_currentState.Module1Type);

        /// <summary>
        /// Контроллер 1 находится в аварийном состоянии
        /// </summary>
        public bool Module1TypeFailed
            => _currentState.Module1TypeFailed ?? false;

        /// <summary>
        /// Тип модуля 2 ['МИСК', 'МИПП', 'МСТЭ']
        /// </summary>
        public string Module2Type
            => GetModuleTypeString(_currentState.Module2Type);

        /// <summary>
        /// Контроллер 2 находится в аварийном состоянии
        /// </summary>
        public bool Module2TypeFailed
            => _currentState.Module2TypeFailed ?? false;

        /// <summary>
        /// Тип модуля 3 ['МИСК', 'МИПП', 'МСТЭ']
        /// </summary>
        public string Module3Type
            => GetModuleTypeString(_currentState.Module3Type);

        /// <summary>
        /// Контроллер 3 находится в аварийном состоянии
        /// </summary>
        public bool Module3TypeFailed
            => _currentState.Module3TypeFailed ?? false;

        /// <summary>
        /// МИСК. Версия аппаратного обеспечения
        /// </summary>
        public string MiskHwVersion
            => $"{_currentState.MiskHwVersion >> 8}.{_currentState.MiskHwVersion & 0xFF}"; // <Мажорная версия>.<Минорная версия>

        /// <summary>
        /// МИСК. Версия программного обеспечения
        /// </summary>
        public string MiskSwVersion
            => $"{_currentState.MiskSwVersion >> 8}.{_currentState.MiskSwVersion & 0xFF}"; // <Мажорная версия>.<Минорная версия>

        /// <summary>
        /// МИСК. Внутреннее напряжение Avcc [1000 - 3500 мВ]
        /// </summary>
        public string MiskInternalAvcc
            => $"{_currentState.MiskInternalAvcc / 1000.0} В";

        /// <summary>
        /// МИСК. Температура микроконтроллера [-50 - 100 °С]
        /// </summary>
        public string MiskTemperature
            => $"{_currentState.MiskTemperature} °C";

        /// <summary>
        /// МИСК. Время проведенного последним измерения сопротивления
        /// </summary>
        public string MiskMeasureTime
            => _currentState.MiskLastMeasureTime?.ToString("dd.MM.yy HH:mm:ss") ?? "-";

        /// <summary>
        /// МИСК. Состояние [Выключен, Ожидание включения, ...]
        /// </summary>
        public string MiskState
            => GetModuleStateString(_currentState.MiskState);

        /// <summary>
        /// МИСК. Измеренное сопротивление к заземлению [0 - 64 Ом]
        /// </summary>
        public string MiskChannel1
            => $"{_currentState.MiskChannel1 / 10.0} Ом";

        /// <summary>
        /// МИСК. Измеренное сопротивление к заземлению [0 - 64 Ом]
        /// </summary>
        public string MiskChannel2
            => $"{_currentState.MiskChannel2 / 10.0} Ом";

        /// <summary>
        /// МИСК. Измеренное сопротивление к заземлению [0 - 64 Ом]
        /// </summary>
        public string MiskChannel3
            => $"{_currentState.MiskChannel3 / 10.0} Ом";

        /// <summary>
        /// МИПП 1. Данные измерения ПП при 400мкс
        /// </summary>
        public List<DataPoint> MippPp1Points
            => new List<DataPoint>
            {
                new DataPoint(0, _currentState.MippExtraPol1/-1000.0),
                new DataPoint(200, _currentState.MippPolPotential1/-1000.0),
                new DataPoint(400, _currentState.Mipp1PP400/-1000.0),
                new DataPoint(800, _currentState.Mipp1PP800/-1000.0),
                new DataPoint(1600, _currentState.Mipp1PP1600/-1000.0),
            };

        /// <summary>
        /// МИПП 2. Данные измерения ПП при 400мкс
        /// </summary>
        public List<DataPoint> MippPp2Points
            => new List<DataPoint>
            {
                new DataPoint(0, _currentState.MippExtraPol2/-1000.0),
                new DataPoint(200, _currentState.MippPolPotential2/-1000.0),
                new DataPoint(400, _currentState.Mipp2PP400/-1000.0),
                new DataPoint(800, _currentState.Mipp2PP800/-1000.0),
                new DataPoint(1600, _currentState.Mipp2PP1600/-1000.0),
            };

        /// <summary>
        /// МИПП. Версия аппаратного обеспечения
        /// </summary>
        public string MippHwVersion
            => $"{_currentState.MippHwVersion >> 8}.{_currentState.MippHwVersion & 0xFF}"; // <Мажорная версия>.<Минорная версия>

        /// <summary>
        /// МИПП. Версия программного обеспечения
        /// </summary>
        public string MippSwVersion
            => $"{_currentState.MippSwVersion >> 8}.{_currentState.MippSwVersion & 0xFF}"; // <Мажорная версия>.<Минорная версия>

        /// <summary>
        /// МИПП. Внутреннее напряжение Avcc [1000 - 3500 мВ]
        /// </summary>
        public string MippInternalAvcc
            => $"{_currentState.MippInternalAvcc / 1000.0} В";

        /// <summary>
        /// МИПП. Температура микроконтроллера [-50 - 100 °С]
        /// </summary>
        public string MippTemperature
            => $"{_currentState.MippTemperature} °C";

        /// <summary>
        /// МИПП. Время проведенного последним измерения сопротивления
        /// </summary>
        public string MippMeasureTime
            => _currentState.MippLastMeasureTime?.ToString("dd.MM.yy HH:mm:ss") ?? "-";

        /// <summary>
        /// МИПП. Состояние [Выключен, Ожидание включения, ...]
        /// </summary>
        public string MippState
            => GetModuleStateString(_currentState.MippState);

        /// <summary>
        /// МИПП 1. Суммарный потенциал [-50 - 0 В]
        /// </summary>
        public string MippSummPotential1
            => $"{_currentState.MippSummPotential1 / -1000.0} В";

        /// <summary>
        /// МИПП 2. Суммарный потенциал [-50 - 50 В]
        /// </summary>
        public string MippSummPotential2
            => $"{_currentState.MippSummPotential2 / -1000.0} В";

        /// <summary>
        /// МИПП 1. Поляризационный потенциал [-50 - 0]
        /// </summary>
        public string MippPolPotential1
            => $"{_currentState.MippPolPotential1 / -1000.0} В";

        /// <summary>
        /// МИПП 2. Поляризационный потенциал [-50 - 0 В]
        /// </summary>
        public string MippPolPotential2
            => $"{_currentState.MippPolPotential2 / -1000.0} В";

        /// <summary>
        /// МИПП. Переменная составляющая тока [0 - 30000 мА]
        /// </summary>
        public string MippCurrentAc
            => $"{_currentState.MippCurrentAc5Ma / 1000.0} мА";

        /// <summary>
        /// МИПП. Постоянная составляющая тока [-30000 - 30000 мА]
        /// </summary>
        public string MippCurrentDc
            => $"{_currentState.MippCurrentDc5Ma / 1000.0} мА";

        /// <summary>
        /// МИПП. Измеренный ток 1
        /// </summary>
        public ushort MippVirtualGnd1
            => _currentState.MippVirtualGnd1;

        /// <summary>
        /// МИПП. Измеренный ток 2
        /// </summary>
        public ushort MippVirtualGnd2
            => _currentState.MippVirtualGnd2;

        /// <summary>
        /// МИПП. Измеренный ток 3
        /// </summary>
        public ushort MippVirtualGnd3
            => _currentState.MippVirtualGnd3;

        /// <summary>
        /// МИПП. Измеренный ток 4
        /// </summary>
        public ushort MippVirtualGnd4
            => _currentState.MippVirtualGnd4;

        /// <summary>
        /// МИПП. Измеренный ток 5
        /// </summary>
        public ushort MippVirtualGnd5
            => _currentState.MippVirtualGnd5;

        /// <summary>
        /// МИПП. Эталонное значение для точки 1, мВ
        /// </summary>
        public short MippCalibrSummPotential1
            => _currentState.MippCalibrSummPotential1;

        /// <summary>
        /// МИПП. Эталонное значение для точки 2, мВ
        /// </summary>
        public short MippCalibrSummPotential2
            => _currentState.MippCalibrSummPotential2;

        /// <summary>
        /// МИПП. Эталонное значение для точки 3, мА
        /// </summary>
        public short MippCalibrCurrentDc2ma
            => _currentState.MippCalibrCurrentDc2ma;

        /// <summary>
        /// МИПП. Эталонное значение для точки 4, мА
        /// </summary>
        public short MippCalibrCurrentDc5ma
            => _currentState.MippCalibrCurrentDc5ma;

        /// <summary>
        /// Токкор
        /// </summary>
        public string MippExtraPol1
            => $"{_currentState.MippExtraPol1 / -1000.0} В";

        /// <summary>
        /// Токкор
        /// </summary>
        public string MippExtraPol2
            => $"{_currentState.MippExtraPol2 / -1000.0} В";

        /// <summary>
        /// ПП 1 при 400
        /// </summary>
        public string Mipp1PP400
            => $"{_currentState.Mipp1PP400 / -1000.0} В";

        /// <summary>
        /// ПП 1 при 800
        /// </summary>
        public string Mipp1PP800
            => $"{_currentState.Mipp1PP800 / -1000.0} В";

        /// <summary>
        /// ПП 1 при 1600
        /// </summary>
        public string Mipp1PP1600
            => $"{_currentState.Mipp1PP1600 / -1000.0} В";

        /// <summary>
        /// ПП 2 при 400
        /// </summary>
        public string Mipp2PP400
            => $"{_currentState.Mipp2PP400 / -1000.0} В";

        /// <summary>
        /// ПП 2 при 800
        /// </summary>
        public string Mipp2PP800
            => $"{_currentState.Mipp2PP800 / -1000.0} В";

        /// <summary>
        /// ПП 2 при 1600
        /// </summary>
        public string Mipp2PP1600
            => $"{_currentState.Mipp2PP1600 / -1000.0} В";

        /// <summary>
        /// Время заддержки зеркала прерывателя
        /// </summary>
        public string MippPotentialKeyDelay
            => $"{_currentState.MippPotentialKeyDelay * 100} мкс";

        /// <summary>
        /// МСТЭ. Версия аппаратного обеспечения
        /// </summary>
        public string MsteHwVersion
            => $"{_currentState.MsteHwVersion >> 8}.{_currentState.MsteHwVersion & 0xFF}"; // <Мажорная версия>.<Минорная версия>

        /// <summary>
        /// МСТЭ. Версия программного обеспечения
        /// </summary>
        public string MsteSwVersion
            => $"{_currentState.MsteSwVersion >> 8}.{_currentState.MsteSwVersion & 0xFF}"; // <Мажорная версия>.<Минорная версия>

        /// <summary>
        /// МСТЭ. Внутреннее напряжение Avcc [1000 - 3500 мВ]
        /// </summary>
        public string MsteInternalAvcc
            => $"{_currentState.MsteInternalAvcc / 1000.0} В";

        /// <summary>
        /// МСТЭ. Температура микроконтроллера [-50 - 100 °С]
        /// </summary>
        public string MsteTemperature
            => $"{_currentState.MsteTemperature} °C";

        /// <summary>
        /// МСТЭ. Время проведенного последним измерения сопротивления
        /// </summary>
        public string MsteMeasureTime
            => _currentState.MsteLastMeasureTime?.ToString("dd.MM.yy HH:mm:ss") ?? "-";

        /// <summary>
        /// МСТЭ. Состояние [Выключен, Ожидание включения, ...]
        /// </summary>
        public string MsteState
            => GetModuleStateString(_currentState.MsteState);

        /// <summary>
        /// МСТЭ. Ток в линии [0 - 65535 мА]
        /// </summary>
        public string MsteAmperage
            => $"{_currentState.MsteAmperage} мА";

        /// <summary>
        /// МСТЭ. Состояние реле [Разомкнуто, Замкнуто]
        /// </summary>
        public string MsteRelayState
            => _currentState.MsteRelayState == 0 ? "Замкнуто" : "Разомкнуто" ?? "";

        /// <summary>
        /// МСТЭ. Коэффициент корректировки сопротивления
        /// </summary>
        public ushort MsteCorrectCoefGnd
            => _currentState.MsteCorrectCoefGnd;

        /// <summary>
        /// МСТЭ. Коэффициент корректировки amperage между реальным значением и ADC
        /// </summary>
        public ushort MsteCorrectCoefCurrentMeas
            => _currentState.MsteCorrectCoefCurrentMeas;

        /// <summary>
        /// Температура в корпусе
        /// </summary>
        public string Temperature
            => $"{_currentState.Temperature} °C";

        /// <summary>
        /// true - открыта
        /// </summary>
        public bool IsDoorOpened
            => ((_generalInfo.DoorControllerType > 0) == (_currentState.IsDoorOpened == 0)
                    ? 0 : 1) == _generalInfo.DoorControllerTypeNew;

        /// <summary>
        /// true - неисправен
        /// </summary>
        public bool IsDoorFault
            => _currentState.IsDoorOpened == 2;

        /// <summary>
        /// Служебный режим включен
        /// </summary>
        public bool ServiceModeEnable
            => _currentState.ServiceModeEnable > 0;

        /// <summary>
        /// Видимые узлы лоры
        /// </summary>
        public List<LoraNode> VisibleNodes
            => _currentState.VisibleNodes;

        /// <summary>
        /// Результат измерения потенциала провода
        /// </summary>
        public IReadOnlyList<PolLineMeasurePoint> PolLineMeasurements
            => _currentState.PolLineMeasurements;

        /// <summary>
        /// Состояние устройства
        /// </summary>
        public string DeviceStatus
        {
            get
            {
                switch (_currentState.DeviceStatus)
                {
                    case 0:
                        return "Режим сна";
                    case 1:
                        return "Поиск узла для передачи данных";
                    case 2:
                        return "Передача широковещательного сообщения";
                    case 3:
                        return "Трансляция сообщения";
                    case 4:
                        return "Ожидание входящего сообщения";
                    case 5:
                        return "Передача сообщения";
                    case 6:
                        return "Ответ на входящее сообщение";
                    case 7:
                        return "Ожидание подтверждения получения";
                    case 8:
                        return "Ошибка при приеме ответного сообщения";
                    case 9:
                        return "Подтверждение успешно получено";
                    case 10:
                        return "Канал занят другим устройством";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Строка статуса связи
        /// </summary>
        public string LbtStatus
            => $"LBT:{_currentState.LoraLbtRssi}, RSSI:{_currentState.LoraLastRssi}";

        /// <summary>
        /// Текущее время контроллера
        /// </summary>
        public string CurrentDateTime
        {
            get
            {
                if (_currentState.CurrentDateTime == DateTime.MinValue)
                {
                    return "Данные имеют неверный формат";
                }

                return _currentState.CurrentDateTime.ToString("HH:mm:ss dd.MM.yyyy");
            }
        }

        /// <summary>
        /// Идет зарядка батареи
        /// </summary>
        public bool IsBatteryCharging
           => _currentState.IsBatteryCharging;

        /// <summary>
        /// Преобразование в модель состояния
        /// </summary>
        /// <param name="currentStateViewModel">Состояние [Данные]</param>
        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            if (currentStateViewModel == null)
            {
                return null;
            }

            return currentStateViewModel._currentState;
        }

        /// <summary>
        /// Возвращает тип модуля, в виде строки
        /// </summary>
        /// <param name="type">Тип модуля</param>
        private static string GetModuleTypeString(ModuleType? type)
        {
            if (type != null)
            {
                switch (type)
                {
                    case ModuleType.Unknown:
                        return "Неизвестен";
                    case ModuleType.Mipp:
                        return "МИПП";
                    case ModuleType.Mste:
                        return "МСТЭ";
                    case ModuleType.Misk:
                        return "МИСК";
                }
            }

            return "-";
        }

        /// <summary>
        /// Возвращает состояние модуля, в виде строки
        /// </summary>
        /// <param name="state">Состояние модуля</param>
        private static string GetModuleStateString(ushort? state)
        {
            if (state != null)
            {
                switch (state)
                {
                    case 0x00:
                        return "Выключен";
                    case 0x01:
                        return "Ожидание включения...";
                    case 0x02:
                        return "Измерение...";
                    case 0x03:
                        return "Превышено время ожидания";
                    case 0x04:
                        return "Превышено время ожидания";
                    case 0x05:
                        return "Выполнено успешно";
                    case 0x06:
                        return "Ожидание передачи команды";
                    case 0x07:
                        return "Команда успешно передана";
                    case 0x08:
                        return "Ошибка при передаче команды";
                }
            }

            return "-";
        }
    }
}
