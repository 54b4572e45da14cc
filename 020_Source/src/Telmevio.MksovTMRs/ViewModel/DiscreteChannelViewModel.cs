using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMRs.Configuration.Domain;

namespace Telmevio.MksovTMRs.Configuration.ViewModel
{
    public class DiscreteChannelViewModel : ViewModelBase
    {
        private readonly DiscreteChannelSettings _settings;

        public DiscreteChannelViewModel(DiscreteChannelSettings settings)
        {
            _settings = settings;
        }

        public bool Use
        {
            get { return _settings.Use; }
            set { if (SetValue(() => _settings.Use, value)) IsDirty = true; }
        }
    }
}
