using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMRs.Configuration.Domain;

namespace Telmevio.MksovTMRs.Configuration.ViewModel
{
    public class AnalogChannelViewModel : ViewModelBase
    {
        private readonly AnalogChannelSettings _settings;

        public AnalogChannelViewModel(AnalogChannelSettings settings)
        {
            _settings = settings;
        }

        public bool Use
        {
            get { return _settings.Use; }
            set { if (SetValue(() => _settings.Use, value)) IsDirty = true; }
        }

        public AnalogChannelMode Mode
        {
            get { return _settings.Mode; }
            set { if (SetValue(() => _settings.Mode, value)) IsDirty = true; }
        }

        public bool UseInterpolation
        {
            get { return _settings.UseInterpolation; }
            set { if (SetValue(() => _settings.UseInterpolation, value)) IsDirty = true; }
        }

        public ushort InterpolationMin
        {
            get { return _settings.InterpolationMin; }
            set { if (SetValue(() => _settings.InterpolationMin, value)) IsDirty = true; }
        }

        public ushort InterpolationMax
        {
            get { return _settings.InterpolationMax; }
            set { if (SetValue(() => _settings.InterpolationMax, value)) IsDirty = true; }
        }
    }
}
