using System;
using System.Runtime.CompilerServices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Kip.Configuration.Domain;

namespace Telmevio.Kip.Configuration.ViewModel
{
    /// <summary>
    /// Маска включения тревог модулей (GeneralInfo.AlarmsEnableMask, биты 0-6)
    /// </summary>
    public class AlarmsEnableMaskViewModel : ViewModelBase
    {
        private readonly GeneralInfo _generalInfo;

        public AlarmsEnableMaskViewModel(GeneralInfo generalInfo)
        {
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
        }

        public override bool IsDirty
        {
            get => base.IsDirty;
            set
            {
                if (base.IsDirty == value)
                    return;
                base.IsDirty = value;
                OnPropertyChanged();
            }
        }

        public bool CommunicationModule { get => GetBit(0); set => SetBit(0, value); }

        public bool ObjectModule { get => GetBit(1); set => SetBit(1, value); }

        public bool CameraModule { get => GetBit(2); set => SetBit(2, value); }

        public bool PotentialCompensationModule { get => GetBit(3); set => SetBit(3, value); }

        public bool GpsModule { get => GetBit(4); set => SetBit(4, value); }

        public bool GsmModule { get => GetBit(5); set => SetBit(5, value); }

        public bool LoraModule { get => GetBit(6); set => SetBit(6, value); }

        private bool GetBit(int bit)
        {
            return (_generalInfo.AlarmsEnableMask & (1 << bit)) != 0;
        }

        private void SetBit(int bit, bool value, [CallerMemberName] string propertyName = null)
        {
            if (GetBit(bit) == value)
                return;
            _generalInfo.AlarmsEnableMask = (ushort)(value ? _generalInfo.AlarmsEnableMask | (1 << bit) : _generalInfo.AlarmsEnableMask & ~(1 << bit));
            OnPropertyChanged(propertyName);
            IsDirty = true;
        }
    }
}
