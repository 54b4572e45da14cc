/*
 * Exposes one SimSettings object for data binding. Each getter reads the wrapped instance
 * directly, and each setter goes through SetValue, marking the view model dirty only when SetValue
 * returns true.
 */
using Telmevio.MksovTMRs.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MksovTMRs.Configuration.ViewModel
{
    public class SimSettingsViewModel : ViewModelBase
    {
        private readonly SimSettings _settings;

        public SimSettingsViewModel(SimSettings settings)
        {
            // The instance is kept by reference, not copied, so the getters always reflect the
            // current SimSettings; a null argument is not rejected here.
            _settings = settings;
        }

        public bool Use
        {
            get { return _settings.Use; }
            set { if (SetValue(() => _settings.Use, value)) IsDirty = true; }
        }

        public string Apn
        {
            get { return _settings.Apn; }
            set { if (SetValue(() => _settings.Apn, value)) IsDirty = true; }
        }

        public string Login
        {
            get { return _settings.Login; }
            set { if (SetValue(() => _settings.Login, value)) IsDirty = true; }
        }

        public string Password
        {
            get { return _settings.Password; }
            set { if (SetValue(() => _settings.Password, value)) IsDirty = true; }
        }
    }
}
