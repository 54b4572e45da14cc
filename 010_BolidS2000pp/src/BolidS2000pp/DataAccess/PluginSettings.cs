using System;
using System.Globalization;
using Telmevio.Mitano.Configuration;

namespace Telmevio.BolidS2000pp.Configuration.DataAccess
{
    /// <summary>
    /// Настройки расширения С2000-ПП в настройках программы
    /// </summary>
    public class PluginSettings
    {
        const string PluginName = "BolidS2000pp";
        const string ColorPrefix = "Color_";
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

        public string GetColor(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException("Can not be empty", "name");
            return _settings.GetApp(PluginName, ColorPrefix + name);
        }
    }
}
