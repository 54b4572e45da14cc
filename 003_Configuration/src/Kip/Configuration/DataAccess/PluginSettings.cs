using System;
using System.Globalization;
using Telmevio.Mitano.Configuration;

namespace Telmevio.Kip.Configuration.DataAccess
{
    /// <summary>
    /// Настройки расширения КИП в настройках программы
    /// </summary>
    public class PluginSettings
    {
        const string PluginName = "Kip";
        const string TimeFilterEnabled = "TimeFilterEnabled";

        public static PluginSettings Instance = new PluginSettings();

        ISettings _settings;

        PluginSettings()
        {
        }

        public void Bind(ISettings settings)
        {
            _settings = settings;
        }

        public bool IsTimeFilterEnabled
        {
            get
            {
                string s = _settings.Get(PluginName, TimeFilterEnabled);
                return !String.IsNullOrEmpty(s) && bool.Parse(s);
            }
            set { _settings.Set(PluginName, TimeFilterEnabled, value.ToString(CultureInfo.InvariantCulture)); }
        }
    }
}
