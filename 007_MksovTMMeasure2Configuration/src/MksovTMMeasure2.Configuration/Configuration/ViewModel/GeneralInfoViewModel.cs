using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMMeasure2.Configuration.Domain;

namespace Telmevio.MksovTMMeasure2.Configuration.ViewModel
{
    /// <summary>
    /// Настройки модуля: линия RS-485, аналоговые и дискретные каналы
    /// </summary>
    public class GeneralInfoViewModel : ViewModelBase
    {
        private readonly GeneralInfo _generalInfo;

        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceViewModel device)
        {
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
            AnalogChannelIn1 = new AnalogChannelViewModel(generalInfo.AnalogIn1, this);
            AnalogChannelIn2 = new AnalogChannelViewModel(generalInfo.AnalogIn2, this);
            AnalogChannelIn3 = new AnalogChannelViewModel(generalInfo.AnalogIn3, this);
            AnalogChannelOut1 = new AnalogChannelViewModel(generalInfo.AnalogOut1, this);
            DiscreteChannelIn1 = new DiscreteChannelViewModel(generalInfo.Discrete1, this);
            DiscreteChannelIn2 = new DiscreteChannelViewModel(generalInfo.Discrete2, this);
        }

        public AnalogChannelViewModel AnalogChannelIn1 { get; }
        public AnalogChannelViewModel AnalogChannelIn2 { get; }
        public AnalogChannelViewModel AnalogChannelIn3 { get; }
        public AnalogChannelViewModel AnalogChannelOut1 { get; }
        public DiscreteChannelViewModel DiscreteChannelIn1 { get; }
        public DiscreteChannelViewModel DiscreteChannelIn2 { get; }

        public ushort Rs485BaudRate
        {
            get => _generalInfo.Rs485BaudRate;
            set { _generalInfo.Rs485BaudRate = value; Changed(); }
        }

        public ushort Rs485Parity
        {
            get => _generalInfo.Rs485Parity;
            set { _generalInfo.Rs485Parity = value; Changed(); }
        }

        public ushort Rs485StopBits
        {
            get => _generalInfo.Rs485StopBits;
            set { _generalInfo.Rs485StopBits = value; Changed(); }
        }

        public string Error => Errors.Values.FirstOrDefault();

        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            return generalInfoViewModel?._generalInfo;
        }

        /// <summary>
        /// Значение изменено пользователем: настройки требуют записи
        /// </summary>
        internal void Changed([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(propertyName);
            IsDirty = true;
        }
    }

    public class AnalogChannelViewModel : ViewModelBase
    {
        private readonly AnalogChannelSettings _settings;
        private readonly GeneralInfoViewModel _owner;

        public AnalogChannelViewModel(AnalogChannelSettings settings, GeneralInfoViewModel owner)
        {
            _settings = settings;
            _owner = owner;
        }

        public bool UseInterpolation
        {
            get => _settings.UseInterpolation;
            set { _settings.UseInterpolation = value; _owner.Changed(); }
        }

        public ushort InterpolationMin
        {
            get => _settings.InterpolationMin;
            set { _settings.InterpolationMin = value; _owner.Changed(); }
        }

        public ushort InterpolationMax
        {
            get => _settings.InterpolationMax;
            set { _settings.InterpolationMax = value; _owner.Changed(); }
        }

        /// <summary>Напряжение, по которому калибруется канал</summary>
        public float CalibrationVoltage
        {
            get => _settings.CalibrationVoltage;
            set { _settings.CalibrationVoltage = value; OnPropertyChanged(); }
        }

        /// <summary>Напряжение, задаваемое на аналоговом выходе</summary>
        public float CurrentVoltage
        {
            get => _settings.CurrentVoltage;
            set { _settings.CurrentVoltage = value; OnPropertyChanged(); }
        }
    }

    public class DiscreteChannelViewModel : ViewModelBase
    {
        private readonly DiscreteInChannelSettings _settings;
        private readonly GeneralInfoViewModel _owner;

        public DiscreteChannelViewModel(DiscreteInChannelSettings settings, GeneralInfoViewModel owner)
        {
            _settings = settings;
            _owner = owner;
        }

        public DiscreteInChannelType ChannelType
        {
            get => _settings.ChannelType;
            set { _settings.ChannelType = value; _owner.Changed(); }
        }

        public ushort ImpulsesOnKwh
        {
            get => _settings.ImpulsesOnKwh;
            set { _settings.ImpulsesOnKwh = value; _owner.Changed(); }
        }

        /// <summary>Значение счётчика, записываемое командой сброса</summary>
        public float StartCounterValueKwh
        {
            get => _settings.StartCounterValueKwh;
            set { _settings.StartCounterValueKwh = value; OnPropertyChanged(); }
        }
    }
}
