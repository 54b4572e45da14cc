/*
 * Wraps one SensorConfiguration for editing. Each setter writes through to the domain object, sets
 * IsDirty, and raises PropertyChanged for itself and for the dependent ...Enabled flags it names.
 * The four delay properties keep their own text copies, so text that is not a byte stays visible
 * and is reported through IDataErrorInfo while the domain keeps its last valid byte. ValueBrush
 * and ValueDescription are recomputed by UpdateValueRepresentation from Value, IsMonitored and
 * Type, and each of those setters calls it. Choosing a fire type forces Monitor24Hours on, which
 * in turn zeroes the arming and disarming delays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano850Rs.Configuration.Domain;

namespace Telmevio.Mitano850Rs.Configuration.ViewModel
{
    public class SensorConfigurationViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Each field holds the delay text exactly as last set. It may not be a valid byte;
        /// GetValidationError reports that case.
        /// </summary>
        private string _delaySirenText;
        private string _delayArmingText;
        private string _delayDisarmingText;
        private string _delayRecoveryControlText;

        /// <summary>
        /// Pairs each selectable SensorType with its display label. TypeOptions hands out this one
        /// shared array.
        /// </summary>
        private static readonly KeyValuePair<SensorType, string>[] _typeValues = new KeyValuePair<SensorType, string>[]
            {
                new KeyValuePair<SensorType, string>(SensorType.First, "ТС (шлейф тревожной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.Fire, "ПС (шлейф пожарный-комбинированный)"),
                new KeyValuePair<SensorType, string>(SensorType.GuardZone, "Зона охраны (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.GuardPerimeter, "Периметр (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.GuardVolume, "Обьем (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.GuardEntranceArea, "Входная зона (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, string>(SensorType.FirePcn, "ПС (шлейф пожанрый-ПЦН)"),
            };

        /// <summary>
        /// Nine RazdelType entries with their labels, served by RazdelOptions.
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

        /// <summary>
        /// Only these names get a validation check from the indexer. Every other property name
        /// yields null.
        /// </summary>
        private static readonly string[] ValidatedProperties = new string[]
            {
                "DelaySiren",
                "DelayArming",
                "DelayDisarming",
                "DelayRecoveryControl",
            };

        private readonly SensorConfiguration _sensorConfiguration;

        public SensorConfigurationViewModel(SensorConfiguration sensorConfiguration)
        {
            if (sensorConfiguration == null)
                throw new ArgumentNullException("sensorConfiguration");
            _sensorConfiguration = sensorConfiguration;

            // Delay texts start as the decimal form of the stored bytes, for example 30 becomes
            // "30", so they begin without a validation error.
            _delaySirenText = _sensorConfiguration.DelaySiren.ToString();
            _delayArmingText = _sensorConfiguration.DelayArming.ToString();
            _delayDisarmingText = _sensorConfiguration.DelayDisarming.ToString();
            _delayRecoveryControlText = _sensorConfiguration.DelayRecoveryControl.ToString();


            // Sets ValueBrush and ValueDescription once here, so both have a value before anything
            // reads them.
            UpdateValueRepresentation();
        }
        // Monitored

        public bool IsMonitored
        {
            get { return _sensorConfiguration.IsMonitored; }
            set
            {
                if (value == _sensorConfiguration.IsMonitored)
                    return;
                _sensorConfiguration.IsMonitored = value;
                IsDirty = true;
                // Each flag raised below reads IsMonitored in its getter. If one is not re-raised,
                // listeners keep a stale enabled state.
                OnPropertyChanged("IsMonitored");
                OnPropertyChanged("BuzzerDisabledEnable"); ;
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                // With monitoring off, the representation switches to the gray branch, so it is
                // recomputed here.
                UpdateValueRepresentation();
            }
        }

        public string SectionState
        {
            get
            {
                // Not monitored gives "-". Otherwise the label depends only on whether State is
                // OnGuard.
                if (!_sensorConfiguration.IsMonitored)
                    return "-";
                if (_sensorConfiguration.State != Domain.SectionState.OnGuard)
                    return "Снят";
                return "Взят";
            }
        }

        public Brush SectionStateBrush
        {
            get
            {
                // Gray when not monitored, blue when State is OnGuard, green otherwise. This
                // follows the same split as SectionState.
                if (!_sensorConfiguration.IsMonitored)
                    return Brushes.Gray;
                if (_sensorConfiguration.State != Domain.SectionState.OnGuard)
                    return Brushes.Green;
                return Brushes.Blue;
            }
        }

        // Value

        public ushort Value
        {
            get { return _sensorConfiguration.Value; }
            set
            {
                // Unlike the other setters, this one neither skips an equal value nor sets
                // IsDirty. It always stores the value, raises Value, SectionState and
                // SectionStateBrush, and recomputes the representation.
                _sensorConfiguration.Value = value;
                OnPropertyChanged("Value");
                OnPropertyChanged("SectionState");
                OnPropertyChanged("SectionStateBrush");
                UpdateValueRepresentation();
            }
        }

        public Brush ValueBrush { get; private set; }
        public string ValueDescription { get; private set; }

        public KeyValuePair<SensorType, string>[] TypeOptions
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
                    return;
                _sensorConfiguration.Type = value;
                IsDirty = true;
                // Goes through the Monitor24Hours property rather than the domain field, so that
                // setter's side effects run too: both arming delays become "0" and their
                // notifications fire. Switching to another type does not turn Monitor24Hours back
                // off.
                if (_sensorConfiguration.Type == SensorType.Fire || _sensorConfiguration.Type == SensorType.FirePcn)
                    Monitor24Hours = true;
                OnPropertyChanged("Type");
                // Each flag raised below reads Type, directly or through IsGuard.
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                UpdateValueRepresentation();
            }
        }

        public RazdelType Razdel
        {
            get { return _sensorConfiguration.Razdel; }
            set
            {
                if (value == _sensorConfiguration.Razdel)
                    return;
                _sensorConfiguration.Razdel = value;
                IsDirty = true;
                OnPropertyChanged("Razdel");
                UpdateValueRepresentation();
            }
        }

        public ushort ZoneNumContactId
        {
            get { return _sensorConfiguration.ZoneNumContactId; }
            set
            {
                if (value == _sensorConfiguration.ZoneNumContactId)
                    return;
                _sensorConfiguration.ZoneNumContactId = value;
                IsDirty = true;
                OnPropertyChanged("ZoneNumContactId");
            }
        }

        public bool IsIndicationEnable
        {
            get { return _sensorConfiguration.IsIndicationEnable; }
            set
            {
                if (value == _sensorConfiguration.IsIndicationEnable)
                    return;
                _sensorConfiguration.IsIndicationEnable = value;
                IsDirty = true;
                OnPropertyChanged("IsIndicationEnable");
            }
        }

        public bool IsBlockEnable
        {
            get { return _sensorConfiguration.IsBlockEnable; }
            set
            {
                if (value == _sensorConfiguration.IsBlockEnable)
                    return;
                _sensorConfiguration.IsBlockEnable = value;
                IsDirty = true;
                OnPropertyChanged("IsBlockEnable");
            }
        }

        public bool IsSirenDelayEnabled
        {
            // True only for types whose IsGuard() is true, and only while monitoring is on.
            get { return _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored; }
        }

        public bool IsArmDisarmDelaysEnabled
        {
            // Also false while Monitor24Hours is on. In that state the Monitor24Hours setter has
            // already forced both delays to 0.
            get { return _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored && !_sensorConfiguration.Monitor24Hours; }
        }

        public bool Monitor24Hours
        {
            get { return _sensorConfiguration.Monitor24Hours; }
            set
            {
                if (value == _sensorConfiguration.Monitor24Hours)
                    return;
                _sensorConfiguration.Monitor24Hours = value;
                IsDirty = true;
                // Turning it on assigns through the text properties, so the texts and the domain
                // bytes all become 0 and the DelayArming and DelayDisarming notifications fire.
                // Turning it off leaves the delays as they are until edited.
                if (value)
                {
                    DelayArming = "0";
                    DelayDisarming = "0";
                }
                OnPropertyChanged("Monitor24Hours");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
            }
        }

        public bool Monitor24HoursEnabled
        {
            // False for Fire and FirePcn, because the Type setter forces Monitor24Hours on for
            // those types.
            get { return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn; }
        }

        public bool BuzzerDisabled
        {
            get { return _sensorConfiguration.BuzzerDisabled; }
            set
            {
                if (value == _sensorConfiguration.BuzzerDisabled)
                    return;
                _sensorConfiguration.BuzzerDisabled = value;
                IsDirty = true;
                OnPropertyChanged("BuzzerDisabled");
            }
        }

        public bool BuzzerDisabledEnable
        {
            // Mirrors IsMonitored. Its change is raised from the IsMonitored setter, not from
            // here.
            get { return IsMonitored; }
        }

        public bool ControlOutputLamp1
        {
            get { return _sensorConfiguration.ControlOutputLamp1; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp1)
                    return;
                _sensorConfiguration.ControlOutputLamp1 = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputLamp1");
            }
        }

        public bool ControlOutputLamp2
        {
            get { return _sensorConfiguration.ControlOutputLamp2; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp2)
                    return;
                _sensorConfiguration.ControlOutputLamp2 = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputLamp2");
            }
        }

        public bool ControlOutputSiren
        {
            get { return _sensorConfiguration.ControlOutputSiren; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputSiren)
                    return;
                _sensorConfiguration.ControlOutputSiren = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputSiren");
            }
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
                OnPropertyChanged("FastArming");
            }
        }

        public bool FastArmingEnabled
        {
            // Same condition as Monitor24HoursEnabled.
            get { return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn; }
        }

        public string DelaySiren
        {
            get { return _delaySirenText; }
            set
            {
                // Compares text, not the numeric value, so changing "5" to "05" counts as a change
                // and is stored.
                if (value == _delaySirenText)
                    return;
                _delaySirenText = value;
                // The text is always kept, but the domain byte and IsDirty change only when the
                // text parses as a byte. For "300", the domain keeps its previous value and the
                // indexer returns the range message.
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
                if (value == _delayArmingText)
                    return;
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
                if (value == _delayDisarmingText)
                    return;
                _delayDisarmingText = value;
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayDisarming = byte.Parse(value);
                    IsDirty = true;
                }
                OnPropertyChanged("DelayDisarming");
            }
        }

        public bool DelayRecoveryControlEnabled
        {
            // True only when monitoring is on, the type is not Fire (checked through
            // MonitorLoopRecoveryEnabled), and MonitorLoopRecovery itself is set.
            get { return _sensorConfiguration.IsMonitored && MonitorLoopRecoveryEnabled && _sensorConfiguration.MonitorLoopRecovery; }
        }

        public string DelayRecoveryControl
        {
            get { return _delayRecoveryControlText; }
            set
            {
                if (value == _delayRecoveryControlText)
                    return;
                _delayRecoveryControlText = value;
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayRecoveryControl = byte.Parse(value);
                    IsDirty = true;
                }
                OnPropertyChanged("DelayRecoveryControl");
            }
        }

        public bool MonitorLoopRecoveryEnabled
        {
            // Only Fire is excluded here, so FirePcn passes this check.
            get { return _sensorConfiguration.Type != SensorType.Fire && _sensorConfiguration.IsMonitored; }
        }

        public bool MonitorLoopRecovery
        {
            get { return _sensorConfiguration.MonitorLoopRecovery; }
            set
            {
                if (value == _sensorConfiguration.MonitorLoopRecovery)
                    return;
                _sensorConfiguration.MonitorLoopRecovery = value;
                IsDirty = true;
                OnPropertyChanged("MonitorLoopRecovery");
                // DelayRecoveryControlEnabled reads this flag, so it is re-raised along with it.
                OnPropertyChanged("DelayRecoveryControlEnabled");
            }
        }

        private void UpdateValueRepresentation()
        {
            // Maps the raw Value to a brush and label. Which ranges apply depends on IsMonitored
            // and Type.
            var v = _sensorConfiguration.Value;
            if (!IsMonitored)
            {
                ValueBrush = Brushes.Gray;
                ValueDescription = "Отключен";
            }
            else
                if (Type == SensorType.Fire || Type == SensorType.FirePcn)
                {
                    // Fire types use five bands: below 70, 70–454, 455–670, 671–729, and 730 and
                    // above. For example, 500 gives lime, 700 gives red and 800 gives yellow.
                    if (v < 70)
                    {
                        ValueBrush = Brushes.Yellow;
                        ValueDescription = "КЗ";
                    }
                    else
                        if (v <= 454)
                        {
                            ValueBrush = Brushes.Red;
                            ValueDescription = "Тревога";
                        }
                        else
                            if (v <= 670)
                            {
                                ValueBrush = Brushes.Lime;
                                ValueDescription = "Норма";
                            }
                            else
                                if (v <= 729)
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
                    if (460 <= v && v <= 710)
                    {
                        ValueBrush = Brushes.Lime;
                        ValueDescription = "Норма";
                    }
                    else
                    {
                        ValueBrush = Brushes.Red;
                        ValueDescription = "Тревога";
                    }
            // Raised after every branch, so listeners pick up whichever pair was chosen.
            OnPropertyChanged("ValueBrush");
            OnPropertyChanged("ValueDescription");
        }

        #region IDataErrorInfo

        public string this[string propertyName]
        {
            // IDataErrorInfo lookup for one property name; null means no error.
            get { return GetValidationError(propertyName); }
        }

        public string Error
        {
            // No object-level error is reported; errors come only per property through the
            // indexer.
            get { return null; }
        }

        private string GetValidationError(string propertyName)
        {
            // Unlisted names return here. The switch's default branch is reached only if a name is
            // added to ValidatedProperties without a matching case.
            if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
                return null;

            string error;

            switch (propertyName)
            {
                case "DelaySiren":
                    // Validates the stored text rather than the domain byte, because the domain
                    // keeps the last valid value.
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

        private static bool IsValidByteValue(string value)
        {
            byte unused;
            // byte.TryParse with the current culture and default integer style. "0" to "255" pass;
            // null, "256" and "abc" fail.
            return byte.TryParse(value, out unused);
        }

        private static string ValidateByteValue(string value)
        {
            // Returned when the text is not a byte. A valid text gives null, which clears the
            // error.
            if (!IsValidByteValue(value))
                return "Ожидается значение от 0 до 255.";
            return null;
        }
        #endregion //IDataErrorInfo
    }
}
