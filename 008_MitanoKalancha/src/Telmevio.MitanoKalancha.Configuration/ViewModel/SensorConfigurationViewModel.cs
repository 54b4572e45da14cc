/*
 * Wraps one SensorConfiguration for editing, writing each changed setting straight into that
 * object and setting IsDirty. The four delay settings are kept as text, so an entry that is not a
 * byte stays visible and is reported through the IDataErrorInfo indexer, while the configuration
 * keeps its last valid byte. The Enabled-style properties are computed from IsMonitored, Type and
 * related flags, so the IsMonitored, Type, Monitor24Hours and MonitorLoopRecovery setters renotify
 * the ones that depend on them. UpdateValueRepresentation turns the measured Value into a brush
 * and a description; the IsMonitored, Type and Value setters rerun it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class SensorConfigurationViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly SensorConfiguration _sensorConfiguration;
        /// <summary>
        /// Static and shared by all instances. Pairs each section value with the label offered
        /// through RazdelOptions.
        /// </summary>
        private static readonly KeyValuePair<RazdelType, string>[] _razdelValues = new KeyValuePair<RazdelType, string>[]
        {
            new KeyValuePair<RazdelType, string>(RazdelType.First, "1"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName2, "2"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName3, "3"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName4, "4"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName5, "5"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName6, "6"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName7, "7"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelName8, "8"),
            new KeyValuePair<RazdelType, string>(RazdelType.RazdelCommon, "Общий"),
        };

        private string _delaySirenText;
        private string _delayArmingText;
        private string _delayDisarmingText;
        /// <summary>
        /// Per-instance list pairing each sensor type with its display label for TypeOptions. Type
        /// itself stores only the enum value.
        /// </summary>
        private readonly List<KeyValuePair<SensorType, string>> _typeValues = new List<KeyValuePair<SensorType, string>>()
        {
            new KeyValuePair<SensorType, string>(SensorType.Alarm, "ТС (шлейф тревожной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.Fire, "ПС (шлейф пожарный-комбинированный)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardZone, "Зона охраны (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardPerimeter, "Периметр (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardVolume, "Обьем (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.GuardEntranceArea, "Входная зона (шлейф охранной сигнализации)"),
            new KeyValuePair<SensorType, string>(SensorType.FirePcn, "ПС (шлейф пожанрый-ПЦН)"),
        };

        private string _delayRecoveryControlText;
        /// <summary>
        /// Names the only properties the IDataErrorInfo indexer validates; any other name gets no
        /// error.
        /// </summary>
        private static readonly string[] _validatedProperties = new[] {"DelaySiren", "DelayArming", "DelayDisarming", "DelayRecoveryControl"};

        public SensorConfigurationViewModel(SensorConfiguration sensorConfiguration, DeviceMitanoKalancha device)
        {
            _sensorConfiguration = sensorConfiguration ?? throw new ArgumentNullException(nameof(sensorConfiguration));
            // The text fields start from the stored bytes, so they begin valid and the indexer
            // reports no errors until a new text is assigned.
            _delaySirenText = _sensorConfiguration.DelaySiren.ToString();
            _delayArmingText = _sensorConfiguration.DelayArming.ToString();
            _delayDisarmingText = _sensorConfiguration.DelayDisarming.ToString();
            _delayRecoveryControlText = _sensorConfiguration.DelayRecoveryControl.ToString();

            // Computes ValueBrush and ValueDescription up front, since only
            // UpdateValueRepresentation ever sets them.
            UpdateValueRepresentation();
        }

        public bool IsMonitored
        {
            get { return _sensorConfiguration.IsMonitored; }
            set
            {
                // The guard skips unchanged writes, so IsDirty and the notifications fire only on
                // real changes; the other boolean setters follow the same pattern.
                if (value == _sensorConfiguration.IsMonitored)
                {
                    return;
                }
                _sensorConfiguration.IsMonitored = value;
                IsDirty = true;
                // Every Enabled-style property checks IsMonitored, so each is renotified here.
                // UpdateValueRepresentation then switches between the gray unmonitored display and
                // the range-based one.
                OnPropertyChanged();
                OnPropertyChanged(nameof(BuzzerDisabledEnable));
                OnPropertyChanged(nameof(IsSirenDelayEnabled));
                OnPropertyChanged(nameof(IsArmDisarmDelaysEnabled));
                OnPropertyChanged(nameof(Monitor24HoursEnabled));
                OnPropertyChanged(nameof(FastArmingEnabled));
                OnPropertyChanged(nameof(MonitorLoopRecoveryEnabled));
                OnPropertyChanged(nameof(DelayRecoveryControlEnabled));
                OnPropertyChanged(nameof(IsIndicationEnableEnabled));
                OnPropertyChanged(nameof(IsBlockEnableEnabled));
                OnPropertyChanged(nameof(ControlOutputSirenEnabled));
                OnPropertyChanged(nameof(ControlOutputLamp1Enabled));
                OnPropertyChanged(nameof(ControlOutputLamp2Enabled));
                UpdateValueRepresentation();
            }
        }

        public string SectionState
        {
            get
            {
                // An unmonitored sensor shows a dash. Otherwise a nonzero State picks the first
                // label and zero picks the second.
                if (!_sensorConfiguration.IsMonitored)
                {
                    return "-";
                }
                return _sensorConfiguration.State != 0 ? "Снят" : "Взят";
            }
        }

        public bool SectionStateIsVisible
        {
            // Compares the enum's underlying value with 8. The same test gates every Enabled-style
            // property below, so these controls are off for any type whose value is 8 or more.
            get { return (byte) Type < 8; }
        }

        public Brush SectionStateBrush
        {
            get
            {
                if (!_sensorConfiguration.IsMonitored)
                {
                    return Brushes.Gray;
                }
                // Gray when unmonitored; otherwise green for a nonzero State and blue for zero,
                // matching the two SectionState labels.
                return _sensorConfiguration.State != 0 ? Brushes.Green : Brushes.Blue;
            }
        }

        public ushort Value
        {
            get { return _sensorConfiguration.Value; }
            // Unlike the configuration settings, this setter has no equality check and does not
            // set IsDirty. It renotifies the section state properties and recomputes the value
            // display on every assignment.
            set
            {
                _sensorConfiguration.Value = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SectionState));
                OnPropertyChanged(nameof(SectionStateBrush));
                UpdateValueRepresentation();
            }
        }

        public Brush ValueBrush { get; private set; }

        public string ValueDescription { get; private set; }

        public List<KeyValuePair<SensorType, string>> TypeOptions
        {
            get { return _typeValues; }
        }

        public KeyValuePair<RazdelType, string>[] RazdelOptions
        {
            get { return _razdelValues; }
        }

        public SensorType Type
        {
            get { return _sensorConfiguration.Type; }
            set
            {
                if (value == _sensorConfiguration.Type)
                {
                    return;
                }
                _sensorConfiguration.Type = value;
                IsDirty = true;

                // Both fire types force 24-hour monitoring on and fast arming off. Going through
                // the setters means Monitor24Hours also zeroes the arm and disarm delays when it
                // actually changes.
                if (_sensorConfiguration.Type == SensorType.FirePcn || _sensorConfiguration.Type == SensorType.Fire)
                {
                    Monitor24Hours = true;
                    FastArming = false;
                }

                // Type feeds every Enabled-style property and SectionStateIsVisible, so all of
                // them are renotified.
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSirenDelayEnabled));
                OnPropertyChanged(nameof(IsArmDisarmDelaysEnabled));
                OnPropertyChanged(nameof(BuzzerDisabledEnable));
                OnPropertyChanged(nameof(Monitor24HoursEnabled));
                OnPropertyChanged(nameof(FastArmingEnabled));
                OnPropertyChanged(nameof(MonitorLoopRecoveryEnabled));
                OnPropertyChanged(nameof(DelayRecoveryControlEnabled));
                OnPropertyChanged(nameof(IsIndicationEnableEnabled));
                OnPropertyChanged(nameof(IsBlockEnableEnabled));
                OnPropertyChanged(nameof(SectionStateIsVisible));
                OnPropertyChanged(nameof(ControlOutputSirenEnabled));
                OnPropertyChanged(nameof(ControlOutputLamp1Enabled));
                OnPropertyChanged(nameof(ControlOutputLamp2Enabled));
                // Recomputed because the fire types use a different set of value bands from the
                // other types.
                UpdateValueRepresentation();
            }
        }

        public RazdelType Razdel
        {
            get { return _sensorConfiguration.Razdel; }
            set
            {
                if (value == _sensorConfiguration.Razdel)
                {
                    return;
                }
                _sensorConfiguration.Razdel = value;
                IsDirty = true;
                OnPropertyChanged();
                UpdateValueRepresentation();
            }
        }

        public bool IsIndicationEnable
        {
            get { return _sensorConfiguration.IsIndicationEnable; }
            set
            {
                if (value == _sensorConfiguration.IsIndicationEnable)
                {
                    return;
                }
                _sensorConfiguration.IsIndicationEnable = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool IsIndicationEnableEnabled
        {
            get { return IsMonitored && (byte) Type < 8; }
        }

        public bool IsBlockEnable
        {
            get { return _sensorConfiguration.IsBlockEnable; }
            set
            {
                if (value == _sensorConfiguration.IsBlockEnable)
                {
                    return;
                }
                _sensorConfiguration.IsBlockEnable = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool IsBlockEnableEnabled
        {
            get { return IsMonitored && (byte) Type < 8; }
        }

        public bool IsSirenDelayEnabled
        {
            // Requires a type for which IsGuard returns true, a monitored sensor and the
            // underlying-value test.
            get { return _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored && (byte) Type < 8; }
        }

        public bool IsArmDisarmDelaysEnabled
        {
            get
            {
                // Same as IsSirenDelayEnabled, but also off while Monitor24Hours is set. This
                // matches the Monitor24Hours setter forcing both delays to zero.
                return _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored &&
                       !_sensorConfiguration.Monitor24Hours && (byte) Type < 8;
            }
        }

        public bool Monitor24Hours
        {
            get { return _sensorConfiguration.Monitor24Hours; }
            set
            {
                if (value == _sensorConfiguration.Monitor24Hours)
                {
                    return;
                }
                _sensorConfiguration.Monitor24Hours = value;
                IsDirty = true;
                // Turning 24-hour monitoring on assigns "0" through the delay setters, so the text
                // and the stored bytes both become 0 and their own notifications fire. Turning it
                // off leaves the delays at whatever they hold.
                if (value)
                {
                    DelayArming = "0";
                    DelayDisarming = "0";
                }
                OnPropertyChanged();
                // IsArmDisarmDelaysEnabled reads Monitor24Hours, so it is renotified.
                OnPropertyChanged(nameof(IsArmDisarmDelaysEnabled));
            }
        }

        public bool Monitor24HoursEnabled
        {
            get
            {
                // Off for both fire types, since the Type setter pins Monitor24Hours on for them.
                return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn && (byte) Type < 8;
            }
        }

        public bool BuzzerDisabled
        {
            get { return _sensorConfiguration.BuzzerDisabled; }
            set
            {
                if (value == _sensorConfiguration.BuzzerDisabled)
                {
                    return;
                }
                _sensorConfiguration.BuzzerDisabled = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool BuzzerDisabledEnable
        {
            get { return IsMonitored && (byte) Type < 8; }
        }

        public bool ControlOutputLamp1
        {
            get { return _sensorConfiguration.ControlOutputLamp1; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp1)
                {
                    return;
                }
                _sensorConfiguration.ControlOutputLamp1 = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool ControlOutputLamp1Enabled
        {
            get { return IsMonitored && (byte) Type < 8; }
        }

        public bool ControlOutputLamp2
        {
            get { return _sensorConfiguration.ControlOutputLamp2; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp2)
                {
                    return;
                }
                _sensorConfiguration.ControlOutputLamp2 = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool ControlOutputLamp2Enabled
        {
            get { return IsMonitored && (byte) Type < 8; }
        }

        public bool ControlOutputSiren
        {
            get { return _sensorConfiguration.ControlOutputSiren; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputSiren)
                {
                    return;
                }
                _sensorConfiguration.ControlOutputSiren = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool ControlOutputSirenEnabled
        {
            get { return IsMonitored && (byte)Type < 8; }
        }

        public bool FastArming
        {
            get { return _sensorConfiguration.FastArming; }
            set
            {
                if (value == _sensorConfiguration.FastArming) 
                    return;

                _sensorConfiguration.FastArming = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public bool FastArmingEnabled
        {
            get
            {
                // Off for both fire types, where the Type setter forces FastArming to false.
                return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn && (byte) Type < 8;
            }
        }

        public string DelaySiren
        {
            get { return _delaySirenText; }
            set
            {
                if (value == _delaySirenText)
                {
                    return;
                }
                // The text is stored even when invalid, so it keeps showing. Only a successful
                // parse updates the configuration and IsDirty: "30" stores 30, while "300" leaves
                // the previous byte and the indexer reports the range error. The other three delay
                // setters work the same way.
                _delaySirenText = value;
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelaySiren = byte.Parse(value);
                    IsDirty = true;
                }
                OnPropertyChanged();
            }
        }

        public string DelayArming
        {
            get { return _delayArmingText; }
            set
            {
                if (value == _delayArmingText)
                {
                    return;
                }
                _delayArmingText = value;
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayArming = byte.Parse(value);
                    IsDirty = true;
                }
                OnPropertyChanged();
            }
        }

        public string DelayDisarming
        {
            get { return _delayDisarmingText; }
            set
            {
                if (value == _delayDisarmingText)
                {
                    return;
                }
                _delayDisarmingText = value;
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayDisarming = byte.Parse(value);
                    IsDirty = true;
                }
                OnPropertyChanged();
            }
        }

        public bool DelayRecoveryControlEnabled
        {
            // Needs monitoring, the general enable test and MonitorLoopRecovery itself. It is
            // therefore renotified from the MonitorLoopRecovery setter as well as from IsMonitored
            // and Type.
            get { return _sensorConfiguration.IsMonitored && MonitorLoopRecoveryEnabled &&  _sensorConfiguration.MonitorLoopRecovery  && (byte) Type < 8; }
        }

        public string DelayRecoveryControl
        {
            get { return _delayRecoveryControlText; }
            set
            {
                if (value == _delayRecoveryControlText)
                {
                    return;
                }
                _delayRecoveryControlText = value;
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayRecoveryControl = byte.Parse(value);
                    IsDirty = true;
                }
                OnPropertyChanged();
            }
        }

        public bool MonitorLoopRecoveryEnabled
        {
            get { return IsMonitored && (byte) Type < 8; }
        }

        public bool MonitorLoopRecovery
        {
            get { return _sensorConfiguration.MonitorLoopRecovery; }
            set
            {
                if(value == _sensorConfiguration.MonitorLoopRecovery)
                    return;
                
                _sensorConfiguration.MonitorLoopRecovery = value;
                IsDirty = true;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DelayRecoveryControlEnabled));
            }
        }

        /// <summary>
        /// Classifies the raw Value for display. Both properties are renotified at the end because
        /// their private setters raise nothing.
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
                // Fire bands run below 250 yellow, 250 to 551 red, 552 to 806 lime, 807 to 881
                // red, above 881 yellow. So 700 is lime and 850 is red.
                if (value < 250)
                {
                    ValueBrush = Brushes.Yellow;
                    ValueDescription = "КЗ";
                }
                else if (value <= 551)
                {
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
                else if (value <= 806)
                {
                    ValueBrush = Brushes.Lime;
                    ValueDescription = "Норма";
                }
                else if (value <= 881)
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
            else
            {
                // All other types are lime only from 563 through 849. For example, 562 and 850
                // both fall into the red branch.
                if (563 <= value && value <= 849)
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
            OnPropertyChanged(nameof(ValueBrush));
            OnPropertyChanged(nameof(ValueDescription));
        }

        private string GetValidationError(string propertyName)
        {
            // Names outside the validated list return null, so bindings on other properties never
            // reach the throwing default branch.
            if (Array.IndexOf(_validatedProperties, propertyName) < 0)
            {
                return null;
            }

            string error;
            switch (propertyName)
            {
                case "DelaySiren":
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
                    // Reached only if a name is added to the validated list without a matching
                    // case here.
                    throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
            }
            return error;
        }

        private static bool IsValidByteValue(string value)
        {
            byte result;
            // Default integer parsing with the current culture allows surrounding whitespace and a
            // leading sign: " 12 " and "+12" pass, while "-1", "256" and "" fail.
            return byte.TryParse(value, out result);
        }

        private static string ValidateByteValue(string value)
        {
            if (!IsValidByteValue(value))
            {
                return "Ожидается значение от 0 до 255.";
            }
            return null;
        }

        #region Implementation of IDataErrorInfo

        public string this[string propertyName]
        {
            get
            {
                // Validates the current text rather than the stored byte, so an invalid entry
                // keeps its error until it is replaced.
                return GetValidationError(propertyName);
            }
        }

        public string Error
        {
            // No object-level error is reported; per-property errors come only from the indexer.
            get { return null; }
        }
        #endregion                
    }
}
