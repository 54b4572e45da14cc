using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel
{
    /// <summary>
    /// Маска разрешения тревог (GeneralInfo.AlarmsEnableMask)
    /// </summary>
    public class AlarmsEnableMaskViewModel : ViewModelBase
    {
        private readonly GeneralInfo _generalInfo;

        public AlarmsEnableMaskViewModel(GeneralInfo generalInfo)
        {
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
        }

        public ushort Mask
        {
            get { return _generalInfo.AlarmsEnableMask; }
            set
            {
                if (_generalInfo.AlarmsEnableMask == value)
                    return;
                _generalInfo.AlarmsEnableMask = value;
                OnPropertyChanged(nameof(Mask));
                IsDirty = true;
            }
        }

        public override bool IsDirty
        {
            get { return base.IsDirty; }
            set
            {
                if (base.IsDirty == value)
                    return;
                base.IsDirty = value;
                OnPropertyChanged(nameof(IsDirty));
            }
        }
    }
}
