/*
 * Exposes one SensorConfiguration loop for WPF data binding. Each settings property reads from the
 * wrapped domain object and writes back to it. On a real change it sets IsDirty and raises
 * PropertyChanged for itself and for the derived "...Enabled" flags that depend on it. The four
 * delay values are kept as the text the user typed: only text that parses as a byte reaches the
 * model, and the IDataErrorInfo indexer validates the kept text. UpdateValueRepresentation derives
 * ValueBrush and ValueDescription from Value, Type and IsMonitored, and runs after the constructor
 * and after setters that change those inputs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using Telmevio.Mitano432Tm.Configuration.Domain;

namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    /// <summary>
    /// Свойства для интерфейсного отображения об одном датчике
    /// (из класса SensorConfiguration).
    /// </summary>
    public class SensorConfigurationViewModel : Mitano.Configuration.ViewModel.ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Допустимые типы шлейфов.
        /// </summary>
        private static readonly KeyValuePair<SensorType, string>[] _typeValues = new[]
        {
            new KeyValuePair<SensorType, string>(SensorType.Analog,          "Аналоговый"),
            new KeyValuePair<SensorType, string>(SensorType.First,           "ТС (шлейф тревожной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.Fire,            "ПС (шлейф пожарный-комбинированный)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardZone,       "Зона охраны (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardPerimeter,  "Периметр (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardVolume,     "Обьем (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardEntranceArea, "Входная зона (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.FirePcn,          "ПС (шлейф пожанрый-ПЦН)"),
        };

        /// <summary>
        /// Допустимые варианты номеров разделов.
        /// </summary>
        private static readonly KeyValuePair<RazdelType, string>[] _razdelValues = new[]
        {
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName1,    "1"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName2,    "2"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName3,    "3"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName4,    "4"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelCommon,    "Общий"),
        };

        /// <summary>
        /// Датчик, для которого формируется виртуальное представление.
        /// </summary>
        private readonly SensorConfiguration _sensorConfiguration;

        /// <summary>
        /// Текст задержки сигнализации, введённый пользователем.
        /// Значение от 0 до 255 секунд.
        /// </summary>
        private string _delaySirenText;

        /// <summary>
        /// Текст задержки взятия на охрану, введённый пользователем.
        /// Значение от 0 до 255 секунд.
        /// </summary>
        private string _delayArmingText;

        /// <summary>
        /// Текст задержки снятия с охраны, введённый пользователем.
        /// Значение от 0 до 255 секунд.
        /// </summary>
        private string _delayDisarmingText;
        /// <summary>
        /// Holds the typed text for DelayRecoveryControl, like the three fields above. It may be
        /// non-numeric, in which case the model keeps its last valid byte.
        /// </summary>
        private string _delayRecoveryControlText;

        /// <summary>
        /// Новое значение свойства IsBefore127 удобно хранить в поле, 
        /// чтобы внести его в XML не всегда, а только при необходимости.
        /// </summary>
        private bool? _isBefore127;

        /// <summary>
        /// Создание виртуального объекта для класса SensorConfiguration.
        /// </summary>
        public SensorConfigurationViewModel(SensorConfiguration sensorConfiguration)
        {
            // A null model is rejected at once, because every property dereferences
            // _sensorConfiguration without further checks.
            if (sensorConfiguration == null)
                throw new ArgumentNullException("sensorConfiguration");

            _sensorConfiguration = sensorConfiguration;
            // The text fields start as the model's byte values in decimal. The first validation
            // pass therefore finds no error, and the setters' text comparison starts from the
            // stored values.
            _delaySirenText = _sensorConfiguration.DelaySiren.ToString();
            _delayArmingText = _sensorConfiguration.DelayArming.ToString();
            _delayDisarmingText = _sensorConfiguration.DelayDisarming.ToString();
            _delayRecoveryControlText = _sensorConfiguration.DelayRecoveryControl.ToString();
            // Computes ValueBrush and ValueDescription up front. Without this call both would stay
            // null until Value, Type, Razdel or IsMonitored is first set.
            UpdateValueRepresentation();
        }

        /// <summary>
        /// Состояние датчика - охраняется(взят) или не охраняется.
        /// </summary>
        public bool IsMonitored
        {
            get
            {
                return _sensorConfiguration.IsMonitored;
            }
            set
            {
                // Returning on an unchanged value means a binding that writes back the same state
                // neither marks the view model dirty nor triggers a burst of notifications.
                if (value == _sensorConfiguration.IsMonitored)
                    return;

                _sensorConfiguration.IsMonitored = value;
                IsDirty = true;
                OnPropertyChanged();
                // Apart from FastArming, each name raised here is a computed property whose getter
                // reads IsMonitored, so the view must be told to query it again.
                OnPropertyChanged("BuzzerDisabledEnable");
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("FastArming");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                // Rerun because an unmonitored loop is always shown gray with "Отключен", whatever
                // its reading.
                UpdateValueRepresentation();
            }
        }

        /// <summary>
        /// Состояние шлейфа - снят или взят.
        /// </summary>
        public string SectionState
        {
            get
            {
                // An unmonitored loop shows "-" regardless of its State.
                if (!_sensorConfiguration.IsMonitored)
                    return "-";

                // Every State other than NoGuard is shown as "Взят".
                return _sensorConfiguration.State == Domain.SectionState.NoGuard ? "Снят" : "Взят";
            }
        }

        /// <summary>
        /// Состояние шлейфа - передний план.
        /// </summary>
        public Brush SectionStateBrush
        {
            get
            {
                if (!_sensorConfiguration.IsMonitored)
                    return Brushes.Gray;

                // Gray, green and blue match the three SectionState texts: unmonitored, NoGuard,
                // and any other state.
                return _sensorConfiguration.State == Domain.SectionState.NoGuard ? Brushes.Green : Brushes.Blue;
            }
        }

        /// <summary>
        /// Состояние шлейфа - срабатывание или норма.
        /// </summary>
        public ushort Value
        {
            get
            {
                return _sensorConfiguration.Value;
            }
            set
            {
                // Unlike the other setters, this one neither compares with the old value nor sets
                // IsDirty. Every assignment writes through, raises the SectionState and
                // SectionStateBrush notifications and recomputes the value representation.
                _sensorConfiguration.Value = value;
                OnPropertyChanged();
                OnPropertyChanged("SectionState");
                OnPropertyChanged("SectionStateBrush");
                UpdateValueRepresentation();
            }
        }

        /// <summary>
        /// Состояние шлейфа - значение для фона.
        /// </summary>
        public Brush ValueBrush { get; private set; }

        /// <summary>
        /// Состояние шлейфа - описание.
        /// </summary>
        public string ValueDescription { get; private set; }

        /// <summary>
        /// Опции типа шлейфа.
        /// </summary>
        public KeyValuePair<SensorType, string>[] TypeOptions
        {
            get
            {
                // Every instance returns the same static array, whose pairs give bindings both the
                // SensorType key and its display text.
                return _typeValues;
            }
        }

        /// <summary>
        /// Опции раздела.
        /// </summary>
        public KeyValuePair<RazdelType, string>[] RazdelOptions
        {
            get
            {
                return _razdelValues;
            }
        }

        /// <summary>
        /// Является ли шлейф аналоговым.
        /// </summary>
        public bool IsAnalogType
        {
            get
            {
                // True only for SensorType.Analog. The Type setter re-notifies this flag.
                return _sensorConfiguration.Type == SensorType.Analog;
            }
        }

        /// <summary>
        /// Тип шлейфа.
        /// </summary>
        public SensorType Type
        {
            get
            {
                return _sensorConfiguration.Type;
            }
            set
            {
                if (value == _sensorConfiguration.Type)
                    return;

                _sensorConfiguration.Type = value;
                // Both fire types force Monitor24Hours on through its property setter, after the
                // model's Type is already updated. If that flag actually changes, the setter
                // zeroes the arm and disarm delays and raises its own notifications.
                if (value == SensorType.Fire || value == SensorType.FirePcn)
                    Monitor24Hours = true;
                IsDirty = true;
                // These notifications cover each computed flag that depends on Type, plus
                // Monitor24Hours, which may have just been switched on above.
                OnPropertyChanged("IsAnalogType");
                OnPropertyChanged();
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("Monitor24Hours");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                OnPropertyChanged("BuzzerDisabledEnable");
                // Rerun because fire types are judged by the five-band thresholds and all other
                // types by the 98 to 380 norm band.
                UpdateValueRepresentation();
            }
        }

        /// <summary>
        /// Раздел, за который отвечает этот шлейф.
        /// </summary>
        public RazdelType Razdel
        {
            get
            {
                return _sensorConfiguration.Razdel;
            }
            set
            {
                if (value == _sensorConfiguration.Razdel)
                    return;

                _sensorConfiguration.Razdel = value;
                IsDirty = true;
                OnPropertyChanged();
                UpdateValueRepresentation();
            }
        }

        /// <summary>
        /// Порог 1-го состояния.
        /// </summary>
        public ushort AdcDown
        {
            get { return _sensorConfiguration.AdcDown; }
            set {
                if (value == _sensorConfiguration.AdcDown)
                    return;

                // Raw thresholds go to the model without range checks, so any ushort is accepted.
                _sensorConfiguration.AdcDown = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Преобразованный порог 1-го состояния.
        /// </summary>
        public float AdcDownValue
        {
            get { return _sensorConfiguration.AdcDownValue; }
            set
            {
                // The float comparison is exact, so any difference, however small, counts as a
                // change and marks the view model dirty.
                if (value == _sensorConfiguration.AdcDownValue)
                    return;

                _sensorConfiguration.AdcDownValue = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Порог второго состояния.
        /// </summary>
        public ushort AdcHigh
        {
            get
            {
                return _sensorConfiguration.AdcHigh;
            }
            set
            {
                if (value == _sensorConfiguration.AdcHigh)
                    return;

                _sensorConfiguration.AdcHigh = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Порог второго состояния.
        /// </summary>
        public float AdcHighValue
        {
            get
            {
                return _sensorConfiguration.AdcHighValue;
            }
            set
            {
                if (value == _sensorConfiguration.AdcHighValue)
                    return;

                _sensorConfiguration.AdcHighValue = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public string AdcDataType
        {
            get
            {
                return _sensorConfiguration.AdcDataType;
            }
            set
            {
                if (value == _sensorConfiguration.AdcDataType)
                    return;

                _sensorConfiguration.AdcDataType = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Включение индикации.
        /// </summary>
        public bool IsIndicationEnable
        {
            get
            {
                return _sensorConfiguration.IsIndicationEnable;
            }
            set
            {
                if (value == _sensorConfiguration.IsIndicationEnable)
                    return;

                // Like IsBlockEnable, BuzzerDisabled, the three ControlOutput flags and
                // FastArming, this setter writes the model, sets IsDirty and notifies only itself.
                // It does not consult any ...Enabled flag, so code can change it while the view
                // treats it as unavailable.
                _sensorConfiguration.IsIndicationEnable = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Включение блокировки.
        /// </summary>
        public bool IsBlockEnable
        {
            get
            {
                return _sensorConfiguration.IsBlockEnable;
            }
            set
            {
                if (value == _sensorConfiguration.IsBlockEnable)
                    return;

                _sensorConfiguration.IsBlockEnable = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Задержка сигнализации (сирены) не отображается для ПС.
        /// </summary>
        public bool IsSirenDelayEnabled
        {
            get
            {
                // Siren delay is offered only for types whose IsGuard extension returns true, and
                // only while the loop is monitored.
                return _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored;
            }
        }

        /// <summary>
        /// Задержка взятия и снятия с сохраны не отображается для ПС и круглосуточных типов.
        /// </summary>
        public bool IsArmDisarmDelaysEnabled
        {
            get
            {
                // Arm and disarm delays also require Monitor24Hours to be off, which matches the
                // Monitor24Hours setter zeroing both delays when it is switched on.
                return _sensorConfiguration.Type.IsGuard() &&
                    _sensorConfiguration.IsMonitored &&
                    !_sensorConfiguration.Monitor24Hours;
            }
        }

        /// <summary>
        /// Является ли шлейф круглосуточной охраной.
        /// </summary>
        public bool Monitor24Hours
        {
            get
            {
                return _sensorConfiguration.Monitor24Hours;
            }
            set
            {
                if (value == _sensorConfiguration.Monitor24Hours)
                    return;

                _sensorConfiguration.Monitor24Hours = value;
                IsDirty = true;
                if (value)
                {
                    // The delays are reset through the string properties, so the text fields, the
                    // model bytes and their PropertyChanged events update together. The text "0"
                    // always passes IsValidByteValue.
                    DelayArming = "0";
                    DelayDisarming = "0";
                }

                OnPropertyChanged();
                // IsArmDisarmDelaysEnabled reads Monitor24Hours, so it is notified after every
                // real change, whether on or off.
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
            }
        }

        /// <summary>
        /// Записать круглосуточную охрану можно только для охраняемых шлейфов,
        /// кроме пожарных и аналоговых.
        /// </summary>
        public bool Monitor24HoursEnabled
        {
            get
            {
                // Same condition as FastArmingEnabled: the loop is monitored and its type is not
                // Fire, FirePcn or Analog.
                return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn && Type != SensorType.Analog;
            }
        }

        /// <summary>
        /// Выключить звуковой сигнал.
        /// </summary>
        public bool BuzzerDisabled
        {
            get
            {
                return _sensorConfiguration.BuzzerDisabled;
            }
            set
            {
                if (value == _sensorConfiguration.BuzzerDisabled)
                    return;

                _sensorConfiguration.BuzzerDisabled = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool BuzzerDisabledEnable
        {
            get
            {
                // The buzzer option needs a monitored loop of any non-analog type, so fire types
                // are allowed here.
                return IsMonitored && Type != SensorType.Analog;
            }
        }

        /// <summary>
        /// Включить лампу 1, когда шлейф на охране.
        /// </summary>
        public bool ControlOutputLamp1
        {
            get
            {
                return _sensorConfiguration.ControlOutputLamp1;
            }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp1)
                    return;

                _sensorConfiguration.ControlOutputLamp1 = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Включить лампу 2, когда шлейф на охране.
        /// </summary>
        public bool ControlOutputLamp2
        {
            get
            {
                return _sensorConfiguration.ControlOutputLamp2;
            }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp2)
                    return;

                _sensorConfiguration.ControlOutputLamp2 = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Включить сирену, когда шлейф на охране.
        /// </summary>
        public bool ControlOutputSiren
        {
            get
            {
                return _sensorConfiguration.ControlOutputSiren;
            }
            set
            {
                if (value == _sensorConfiguration.ControlOutputSiren)
                    return;

                _sensorConfiguration.ControlOutputSiren = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Возможность постановки на охрану без задержки.
        /// </summary>
        public bool FastArming
        {
            get
            {
                return _sensorConfiguration.FastArming;
            }
            set
            {
                if (value == _sensorConfiguration.FastArming)
                    return;

                _sensorConfiguration.FastArming = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// FastArming записывать можно только для охраняемых шлейфов,
        /// кроме пожарных и аналоговых.
        /// </summary>
        public bool FastArmingEnabled
        {
            get
            {
                return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn && Type != SensorType.Analog;
            }
        }

        /// <summary>
        /// Задержка до включения сигнализации, когда шлейф не в норме.
        /// Значение от 0 до 255 секунд.
        /// </summary>
        public string DelaySiren
        {
            get
            {
                return _delaySirenText;
            }
            set
            {
                // Compares with the typed text, not the model byte. Entering "05" after "5" counts
                // as new input and marks the view model dirty, even though both parse to 5.
                if (value == _delaySirenText)
                    return;

                // The text is stored even when it is not a valid byte, so the input stays visible
                // and the indexer can report it while the model keeps its last valid value. For
                // example, "300" overflows a byte, so TryParse fails, the model's DelaySiren is
                // unchanged and the indexer returns "Ожидается значение от 0 до 255."
                _delaySirenText = value;

                if (IsValidByteValue(value))
                {
                    // byte.Parse cannot fail here, because TryParse has just accepted the same
                    // string with the same default style and culture.
                    _sensorConfiguration.DelaySiren = byte.Parse(value);
                    IsDirty = true;
                }

                // Raised for valid and invalid text alike, so the binding re-queries
                // this["DelaySiren"] and shows or clears the error.
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Задержка до постановки на сохрану, производится для шлейфа при снятии, когда шлейф не в норме.
        /// Значение от 0 до 255 секунд.
        /// </summary>
        public string DelayArming
        {
            get
            {
                return _delayArmingText;
            }
            set
            {
                if (value == _delayArmingText)
                    return;

                _delayArmingText = value;

                // Same flow as DelaySiren: the text is always kept, and the model is written only
                // when the text is a byte from 0 to 255.
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayArming = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Задержка до срабатывания, производится для шлейфа, когда шлейф не в норме.
        /// Значение от 0 до 255 секунд.
        /// </summary>
        public string DelayDisarming
        {
            get
            {
                return _delayDisarmingText;
            }
            set
            {
                if (value == _delayDisarmingText)
                    return;

                _delayDisarmingText = value;

                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayDisarming = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Задержка контроля восстановления доступна для охраняемого шлейфа с включённым контролем восстановления.
        /// </summary>
        public bool DelayRecoveryControlEnabled
        {
            get
            {
                // Requires the loop to be monitored, recovery control to be available for its
                // type, and MonitorLoopRecovery to be on. MonitorLoopRecoveryEnabled itself
                // already includes the IsMonitored test.
                return _sensorConfiguration.IsMonitored && MonitorLoopRecoveryEnabled && _sensorConfiguration.MonitorLoopRecovery;
            }
        }
        /// <summary>
        /// Задержка контроля восстановления шлейфа.
        /// Значение от 0 до 255 секунд.
        /// </summary>
        public string DelayRecoveryControl
        {
            get { return _delayRecoveryControlText ; }
            set { 
                if (value == _delayRecoveryControlText)
                    return;

                _delayRecoveryControlText = value;

                // Same text-then-model flow as the other delays. The model value is written even
                // while DelayRecoveryControlEnabled is false.
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayRecoveryControl = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Контроль восстановления доступен для охраняемых шлейфов,
        /// кроме пожарных и аналоговых.
        /// </summary>
        public bool MonitorLoopRecoveryEnabled
        {
            get
            {
                // Of the fire types only Fire is excluded here, so a monitored FirePcn loop
                // reports true, unlike with Monitor24HoursEnabled and FastArmingEnabled.
                return _sensorConfiguration.Type != SensorType.Fire && _sensorConfiguration.IsMonitored && Type != SensorType.Analog;
            }
        }

        /// <summary>
        /// Контроль зоны охраны
        /// </summary>
        public bool MonitorLoopRecovery
        {
            get
            {
                return _sensorConfiguration.MonitorLoopRecovery;
            }
            set
            {
                if (value == _sensorConfiguration.MonitorLoopRecovery)
                    return;

                _sensorConfiguration.MonitorLoopRecovery = value;
                IsDirty = true;
                OnPropertyChanged();
                // DelayRecoveryControlEnabled depends on this flag, so it is notified on every
                // real change.
                OnPropertyChanged("DelayRecoveryControlEnabled");
            }
        }

        /// <summary>
        /// Порог127 только начиная с версии 1.27.
        /// </summary>
        private bool IsBeforeV127
        {
            get
            {
                return (_isBefore127 ?? (_isBefore127 = (DeviceMITANO432TM.SwVersion < new Version(1, 27,0,0)))).Value;
            }
        }

        #region Private methods

        /// <summary>
        /// Обновляет свойства представления значения шлейфа.
        /// </summary>
        private void UpdateValueRepresentation()
        {
            // The bands below compare the raw ushort reading. IsMonitored is tested first, so an
            // unmonitored loop never reaches the type-specific bands.
            ushort val = _sensorConfiguration.Value;

            if (!IsMonitored)
            {
                ValueBrush = Brushes.Gray;
                ValueDescription = "Отключен";
            }
            else if (Type == SensorType.Fire || Type == SensorType.FirePcn)
            {
                // Fire and FirePcn use five bands: below 70 is "Обрыв", 70 to 125 is "Тревога",
                // 126 to 384 is "Норма", then "Тревога" again up to an upper limit and "КЗ" above
                // it. For example, a reading of 100 gives red "Тревога" and 200 gives lime
                // "Норма".
                if (val < 70)
                {
                    ValueBrush = Brushes.Yellow;
                    ValueDescription = "Обрыв";
                }
                else if (val < 126)
                {
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
                else if (val < 385)
                {
                    ValueBrush = Brushes.Lime;
                    ValueDescription = "Норма";
                } // Порог 127 только начиная с версии 1.27!
                else if (IsBeforeV127 && val < 690 || !IsBeforeV127 && val < 890)
                {
                    // This band starts at 385 and ends at 689 before firmware 1.27, or at 889 from
                    // 1.27 on, since && binds tighter than ||. A reading of 700 is "Тревога" on
                    // 1.27 or newer but "КЗ" before it. IsBeforeV127 is read only when the first
                    // three bands fail.
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
                else
                {
                    ValueBrush = Brushes.Yellow;
                    ValueDescription = "КЗ";
                }
            }
            else
            {
                // All other types, Analog included, have one inclusive norm band. Readings of 98
                // and 380 are "Норма", while 97 and 381 are "Тревога".
                if (val >= 98 && val <= 380)
                {
                    ValueBrush = Brushes.Lime;
                    ValueDescription = "Норма";
                }
                else
                {
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
            }

            // ValueBrush and ValueDescription have auto setters that raise nothing, so both
            // notifications are raised here, once, after a branch has set them.
            OnPropertyChanged("ValueBrush");
            OnPropertyChanged("ValueDescription");
        }

        /// <summary>
        /// Проверяет свойство на допустимое значение и
        /// выдаёт сообщения об ошибках.
        /// </summary>
        private string GetValidationError(string propertyName)
        {
            // Any property outside ValidatedProperties, including every flag and threshold, has no
            // error and yields null.
            if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
                return null;

            string error;
            switch (propertyName)
            {
                case "DelaySiren":
                    // Validates the kept text rather than the model byte, so an invalid entry
                    // keeps reporting an error while the model still holds the last valid value.
                    error = ValidateByteValue(_delaySirenText);
                    break;

                case "DelayArming":
                    error = ValidateByteValue(_delayArmingText);
                    break;

                case "DelayDisarming":
                    error = ValidateByteValue(_delayDisarmingText);
                    break;

                case "DelayRecoveryControl":
                    error = ValidateByteValue(_delayRecoveryControlText);
                    break;

                default:
                    throw new ArgumentException("Неизвестное значение.", "propertyName");
            }

            return error;
        }

        /// <summary>
        /// Проверяет, является ли значение корректным для свойства byte.
        /// </summary>
        private static bool IsValidByteValue(string value)
        {
            byte b;
            // Uses the integer style of the current culture. Null, empty, fractional, hexadecimal
            // and out-of-range text fails: " 7 " passes, while "2.5", "-1" and "256" fail.
            return byte.TryParse(value, out b);
        }

        /// <summary>
        /// Проверяет значение задержки на корректность - является ли байтом.
        /// </summary>
        /// <returns>Null - если всё верно, либо сообщение об ошибке</returns>
        private static string ValidateByteValue(string value)
        {
            // Every delay property gets the same message. A null result means valid, as WPF's
            // IDataErrorInfo binding expects.
            if (!IsValidByteValue(value))
                return "Ожидается значение от 0 до 255.";

            return null;
        }

        #endregion Private methods

        #region IDataErrorInfo Members

        public string this[string propertyName]
        {
            get
            {
                // WPF calls this indexer for each bound property. It delegates to
                // GetValidationError, so only the four delay names can produce an error.
                return GetValidationError(propertyName);
            }
        }

        public string Error
        {
            // No object-level error is reported; errors surface only per property through the
            // indexer.
            get { return null; }
        }

        #endregion IDataErrorInfo Members

        /// <summary>
        /// Имена свойств, которые должны быть проверены.
        /// </summary>
        private static readonly string[] ValidatedProperties = new string[] { "DelaySiren", "DelayArming", "DelayDisarming", "DelayRecoveryControl" };
    }
}
