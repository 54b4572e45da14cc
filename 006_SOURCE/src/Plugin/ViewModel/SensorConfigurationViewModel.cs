/*
 * Wraps one SensorConfiguration for editing. Most setters skip unchanged values, write through to
 * the model, mark the view model dirty and raise change events for the dependent ...Enabled flags.
 * Those flags are recomputed from IsMonitored, Type and a few other fields on every read. The four
 * delay values are kept as text, so invalid input can stay on screen while the model keeps the
 * last valid byte. IDataErrorInfo reports errors for that text, and UpdateValueRepresentation
 * turns the raw Value into a brush and a label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U.Configuration.Domain;

namespace Telmevio.Mitano852U.Configuration.ViewModel
{
    public class SensorConfigurationViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Static and shared by every instance. It pairs each RazdelType with the text shown in the
        /// section picker, in the order the picker lists them.
        /// </summary>
        private static readonly KeyValuePair<RazdelType, string>[] _razdelValues =
        {
            new KeyValuePair<RazdelType, string>(RazdelType.First, "1"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName2, "2"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName3, "3"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName4, "4"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName5, "5"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName6, "6"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName7, "7"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName8, "8"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelCommon, "Общий")
        };

        /// <summary>
        /// Only these four names get validation errors. GetValidationError returns null for any
        /// other name before reaching its switch.
        /// </summary>
        private static readonly string[] _validatedProperties =
        {
            nameof(DelaySiren),
            nameof(DelayArming),
            nameof(DelayDisarming),
            nameof(DelayRecoveryControl)
        };

        /// <summary>
        /// Per-instance list of the seven types offered in the type picker, each with its display
        /// text.
        /// </summary>
        private readonly List<KeyValuePair<SensorType, string>> _typeValues =
            new List<KeyValuePair<SensorType, string>>
            {
                new KeyValuePair<SensorType, string>(SensorType.GuardTs,
                    "ТС (шлейф тревожной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.FirePs,
                    "ПС (шлейф пожарный-комбинированный)"),
                new KeyValuePair<SensorType, string>(SensorType.Guard,
                    "Зона охраны (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.Perimeter,
                    "Периметр (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.Volume,
                    "Обьем (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.Entry,
                    "Входная зона (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.FirePcn,
                    "ПС (шлейф пожанрый-ПЦН)")
            };

        private readonly SensorConfiguration _sensorConfiguration;
        private string _delaySirenText;
        private string _delayArmingText;
        private string _delayDisarmingText;
        private string _delayRecoveryControlText;

        /// <summary>
        /// The model is required. The four delay strings are seeded from its bytes so the editable
        /// text and the model start out equal. ValueBrush and ValueDescription are computed
        /// immediately so they are set before the first binding reads them.
        /// </summary>
        public SensorConfigurationViewModel(SensorConfiguration sensorConfiguration, DeviceMITANO852U device)
        {
            _sensorConfiguration = sensorConfiguration ?? throw new ArgumentNullException("sensorConfiguration");
            _delaySirenText = _sensorConfiguration.DelaySiren.ToString();
            _delayArmingText = _sensorConfiguration.DelayArming.ToString();
            _delayDisarmingText = _sensorConfiguration.DelayDisarming.ToString();
            _delayRecoveryControlText = _sensorConfiguration.DelayRecoveryControl.ToString();
            UpdateValueRepresentation();
        }

        #region Properties

        public bool IsMonitored
        {
            get => _sensorConfiguration.IsMonitored;

            // Every flag raised below reads IsMonitored, so each must be refreshed for the
            // controls to enable or disable. UpdateValueRepresentation runs last because an
            // unmonitored sensor is always shown gray, whatever its Value.
            set
            {
                if (value == _sensorConfiguration.IsMonitored) return;
                _sensorConfiguration.IsMonitored = value;
                IsDirty = true;
                OnPropertyChanged("IsMonitored");
                OnPropertyChanged("BuzzerDisabledEnable");
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                OnPropertyChanged("IsIndicationEnableEnabled");
                OnPropertyChanged("IsBlockEnableEnabled");
                OnPropertyChanged("ControlOutputSirenEnabled");
                OnPropertyChanged("ControlOutputLamp1Enabled");
                OnPropertyChanged("ControlOutputLamp2Enabled");
                UpdateValueRepresentation();
            }
        }

        public string SectionState
        {
            get
            {
                // An unmonitored sensor shows "-". Otherwise the Sleep state picks the first
                // label, and any other state picks the second.
                if (!_sensorConfiguration.IsMonitored) return "-";
                return _sensorConfiguration.State == SensorState.Sleep ? "Взят" : "Снят";
            }
        }

        /// <summary>
        /// Like most of the ...Enabled flags below, this compares the enum's underlying number with
        /// 8.
        /// </summary>
        public bool SectionStateIsVisible => (byte)Type < 8;

        public Brush SectionStateBrush
        {
            get
            {
                if (!_sensorConfiguration.IsMonitored) return Brushes.Gray;
                if (_sensorConfiguration.State == SensorState.Sleep) return Brushes.Blue;
                return Brushes.Green;
            }
        }

        public ushort Value
        {
            get => _sensorConfiguration.Value;

            // No equality check and no IsDirty change. Every assignment refreshes the section
            // state, its brush and the value display.
            set
            {
                _sensorConfiguration.Value = value;
                OnPropertyChanged("Value");
                OnPropertyChanged("SectionState");
                OnPropertyChanged("SectionStateBrush");
                UpdateValueRepresentation();
            }
        }

        public Brush ValueBrush { get; private set; }

        public string ValueDescription { get; private set; }

        public List<KeyValuePair<SensorType, string>> TypeOptions => _typeValues;

        public KeyValuePair<RazdelType, string>[] RazdelOptions => _razdelValues;

        public SensorType Type
        {
            get => _sensorConfiguration.Type;

            // The model type is stored before the Fire/FirePcn branch, so the properties set there
            // and the flags raised afterwards all see the new type. For example, switching to Fire
            // while Monitor24Hours is false and DelayArming is "30" sets Monitor24Hours to true.
            // That zeroes both arm delays in text and model, and FastArming becomes false.
            set
            {
                if (value == _sensorConfiguration.Type) return;

                _sensorConfiguration.Type = value;
                IsDirty = true;

                // Going through the public setters, not the model fields, runs their side effects
                // too: the delay reset and their change events.
                if (_sensorConfiguration.Type == SensorType.FirePcn || _sensorConfiguration.Type == SensorType.Fire)
                {
                    Monitor24Hours = true;
                    FastArming = false;
                }

                OnPropertyChanged("Type");
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("BuzzerDisabledEnable");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                OnPropertyChanged("IsIndicationEnableEnabled");
                OnPropertyChanged("IsBlockEnableEnabled");
                OnPropertyChanged("SectionStateIsVisible");
                OnPropertyChanged("ControlOutputSirenEnabled");
                OnPropertyChanged("ControlOutputLamp1Enabled");
                OnPropertyChanged("ControlOutputLamp2Enabled");
                UpdateValueRepresentation();
            }
        }

        public RazdelType Razdel
        {
            get => _sensorConfiguration.Razdel;
            set
            {
                if (value == _sensorConfiguration.Razdel) return;

                _sensorConfiguration.Razdel = value;
                IsDirty = true;
                OnPropertyChanged("Razdel");
                // The value display is also recomputed after a section change, even though the
                // thresholds read only IsMonitored, Type and Value.
                UpdateValueRepresentation();
            }
        }

        public bool IsIndicationEnable
        {
            get => _sensorConfiguration.IsIndicationEnable;

            set
            {
                if (value == _sensorConfiguration.IsIndicationEnable) return;

                _sensorConfiguration.IsIndicationEnable = value;
                IsDirty = true;
                OnPropertyChanged("IsIndicationEnable");
            }
        }

        public bool IsIndicationEnableEnabled => IsMonitored && (byte)Type < 8;

        public bool IsBlockEnable
        {
            get => _sensorConfiguration.IsBlockEnable;

            set
            {
                if (value == _sensorConfiguration.IsBlockEnable) return;

                _sensorConfiguration.IsBlockEnable = value;
                IsDirty = true;
                OnPropertyChanged("IsBlockEnable");
            }
        }

        public bool IsBlockEnableEnabled => IsMonitored && (byte)Type < 8;

        /// <summary>
        /// IsGuard is a SensorType extension. Its result is combined with the monitoring flag and
        /// the type-number limit.
        /// </summary>
        public bool IsSirenDelayEnabled =>
            _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored && (byte)Type < 8;

        /// <summary>
        /// Also false while Monitor24Hours is on, because that mode forces both arm delays to 0.
        /// </summary>
        public bool IsArmDisarmDelaysEnabled =>
            _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored && !_sensorConfiguration.Monitor24Hours && (byte)Type < 8;

        public bool Monitor24Hours
        {
            get => _sensorConfiguration.Monitor24Hours;
            set
            {
                // Only turning the mode on changes the delays. Turning it off leaves them at 0
                // until the user edits them.
                if (value == _sensorConfiguration.Monitor24Hours) return;

                _sensorConfiguration.Monitor24Hours = value;
                IsDirty = true;

                if (value)
                {
                    // Assigned as text so the normal parse path runs: "0" is a valid byte, so the
                    // model is set to 0 and the view model is marked dirty.
                    DelayArming = "0";
                    DelayDisarming = "0";
                }

                OnPropertyChanged("Monitor24Hours");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
            }
        }

        /// <summary>
        /// Fire and FirePcn are excluded because the Type setter forces this flag on for them.
        /// </summary>
        public bool Monitor24HoursEnabled => IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn && (byte)Type < 8;

        public bool BuzzerDisabled
        {
            get => _sensorConfiguration.BuzzerDisabled;
            set
            {
                if (value == _sensorConfiguration.BuzzerDisabled) return;

                _sensorConfiguration.BuzzerDisabled = value;
                IsDirty = true;
                OnPropertyChanged("BuzzerDisabled");
            }
        }

        public bool BuzzerDisabledEnable => IsMonitored && (byte)Type < 8;

        public bool ControlOutputLamp1
        {
            get => _sensorConfiguration.ControlOutputLamp1;

            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp1) return;

                _sensorConfiguration.ControlOutputLamp1 = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputLamp1");
            }
        }

        public bool ControlOutputLamp1Enabled => IsMonitored && (byte)Type < 8;

        public bool ControlOutputLamp2
        {
            get => _sensorConfiguration.ControlOutputLamp2;

            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp2) return;

                _sensorConfiguration.ControlOutputLamp2 = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputLamp2");
            }
        }

        public bool ControlOutputLamp2Enabled => IsMonitored && (byte)Type < 8;

        public bool ControlOutputSiren
        {
            get => _sensorConfiguration.ControlOutputSiren;

            set
            {
                if (value == _sensorConfiguration.ControlOutputSiren) return;

                _sensorConfiguration.ControlOutputSiren = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputSiren");
            }
        }

        public bool ControlOutputSirenEnabled => IsMonitored && (byte)Type < 8;

        public bool FastArming
        {
            get
            {
                return _sensorConfiguration.FastArming;
            }

            set
            {
                if (value == _sensorConfiguration.FastArming) return;

                _sensorConfiguration.FastArming = value;
                IsDirty = true;
                OnPropertyChanged("FastArming");
            }
        }

        /// <summary>
        /// Excluded for Fire and FirePcn, matching the Type setter, which forces FastArming off for
        /// them.
        /// </summary>
        public bool FastArmingEnabled => IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn && (byte)Type < 8;

        public string DelaySiren
        {
            get { return _delaySirenText; }
            // The text is compared, not the parsed number. After "5", setting "05" still stores
            // the text, writes 5 to the model again and marks the view model dirty.
            set
            {
                if (value == _delaySirenText) return;

                _delaySirenText = value;

                // Text that is not a byte ("256", "-1", "") is kept for display and validation,
                // but the model keeps its last valid value and IsDirty is not touched. The change
                // event is still raised so the binding re-reads the error.
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelaySiren = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged("DelaySiren");
            }
        }

        public string DelayArming
        {
            get { return _delayArmingText; }
            set
            {
                if (value == _delayArmingText) return;

                _delayArmingText = value;

                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayArming = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged("DelayArming");
            }
        }

        public string DelayDisarming
        {
            get { return _delayDisarmingText; }
            set
            {
                if (value == _delayDisarmingText) return;

                _delayDisarmingText = value;

                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayDisarming = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged("DelayDisarming");
            }
        }

        /// <summary>
        /// Needs monitoring, the loop-recovery control to be available, and MonitorLoopRecovery
        /// itself to be on. The MonitorLoopRecovery setter raises this flag for that reason.
        /// </summary>
        public bool DelayRecoveryControlEnabled => _sensorConfiguration.IsMonitored && MonitorLoopRecoveryEnabled && _sensorConfiguration.MonitorLoopRecovery && (byte)Type < 8;

        public string DelayRecoveryControl
        {
            get { return _delayRecoveryControlText; }
            set
            {
                if (value == _delayRecoveryControlText) return;

                _delayRecoveryControlText = value;

                // Same rule as DelaySiren: only text that parses as a byte reaches the model.
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayRecoveryControl = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged("DelayRecoveryControl");
            }
        }

        public bool MonitorLoopRecoveryEnabled => IsMonitored && (byte)Type < 8;

        public bool MonitorLoopRecovery
        {
            get => _sensorConfiguration.MonitorLoopRecovery;
            set
            {
                if (value == _sensorConfiguration.MonitorLoopRecovery) return;

                _sensorConfiguration.MonitorLoopRecovery = value;
                IsDirty = true;
                OnPropertyChanged("MonitorLoopRecovery");
                OnPropertyChanged("DelayRecoveryControlEnabled");
            }
        }

        #endregion

        /// <summary>
        /// ValueBrush and ValueDescription have private setters with no notification, so the two
        /// events at the end are the only way bindings learn of a change. Any setter that alters
        /// IsMonitored, Type or Value must call this method.
        /// </summary>
        private void UpdateValueRepresentation()
        {
            var value = _sensorConfiguration.Value;

            if (!IsMonitored)
            {
                ValueBrush = Brushes.Gray;
                ValueDescription = "Отключен";
            }
            else if (Type == SensorType.Fire || Type == SensorType.FirePcn)
            {
                if (value < 70)
                {
                    ValueBrush = Brushes.Yellow;
                    ValueDescription = "КЗ";
                }
                else if (value <= 454)
                {
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
                else if(value <= 670)
                {
                    ValueBrush = Brushes.Lime;
                    ValueDescription = "Норма";
                }
                else if (value <= 729)
                {
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
                else
                {
                    ValueBrush = Brushes.Yellow;
                    ValueDescription = "Обрыв";
                }
            }
            else if (value >= 460 && value <= 710)
            {
                ValueBrush = Brushes.Lime;
                ValueDescription = "Норма";
            }
            else
            {
                ValueBrush = Brushes.Red;
                ValueDescription = "Тревога";
            }

            OnPropertyChanged("ValueBrush");
            OnPropertyChanged("ValueDescription");
        }

        #region IDataErrorInfo

        public string this[string propertyName] => GetValidationError(propertyName);

        public string Error
        {
            get
            {
                // Errors are reported only per property through the indexer. The object-level
                // error is always null.
                return null;
            }
        }

        private string GetValidationError(string propertyName)
        {
            if (Array.IndexOf(_validatedProperties, propertyName) < 0)
                return null;

            string error;

            // Reachable only for the four listed names. The default branch throws just if the list
            // and these cases ever differ.
            switch (propertyName)
            {
                case nameof(DelaySiren):
                    error = ValidateByteValue(_delaySirenText);
                    break;
                case nameof(DelayArming):
                    error = ValidateByteValue(_delayArmingText);
                    break;
                case nameof(DelayDisarming):
                    error = ValidateByteValue(_delayDisarmingText);
                    break;
                case nameof(DelayRecoveryControl):
                    error = ValidateByteValue(_delayRecoveryControlText);
                    break;
                default:
                    throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
            }
            return error;
        }

        private static bool IsValidByteValue(string value)
        {
            // byte.TryParse accepts 0–255 and rejects null, empty, negative and larger input. This
            // is the same test that decides whether the setters write the model.
            return byte.TryParse(value, out var _);
        }

        private static string ValidateByteValue(string value)
        {
            if (!IsValidByteValue(value))
                return "Ожидается значение от 0 до 255.";

            return null;
        }

        #endregion
    }
}
