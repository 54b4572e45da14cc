/*
 * Plugin settings kept in a store supplied by the host, under the plugin name. Bind must attach
 * the store before any property or GetColor is used, and Unbind detaches it again.
 */
using System;
using System.Globalization;
using Telmevio.Mitano.Configuration;

namespace Telmevio.SKZV110.Configuration.DataAccess
{
    public class PluginSettings
    {
        const string PluginName = "SKZ";
        const string ColorPrefix = "Color_";
        const string TimeFilterEnabled = "TimeFilterEnabled";
        const string InitialDirectoryName = "InitialDirectory";

        ISettings _settings;

        /// <summary>
        /// Private, so the static Instance is the only object.
        /// </summary>
        PluginSettings() { }

        public void Bind(ISettings settings)
        {
            _settings = settings;
        }

        public void Unbind()
        {
            _settings = null;
        }

        public bool IsTimeFilterEnabled
        {
            set { _settings.Set(PluginName, TimeFilterEnabled, value.ToString(CultureInfo.InvariantCulture)); }
            get
            {
                var value = _settings.Get(PluginName, TimeFilterEnabled);
                // A missing or empty entry reads as false. Text that bool.Parse does not accept
                // throws FormatException.
                return !string.IsNullOrEmpty(value) && bool.Parse(value);
            }
        }

        public string InitialDirectory
        {
            set { _settings.Set(PluginName, InitialDirectoryName, value); }
            get
            {
                var initialDirectory = _settings.Get(PluginName, InitialDirectoryName);
                if (string.IsNullOrEmpty(initialDirectory))
                {
                    // When nothing is stored, falls back to the user's Personal folder.
                    initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                return initialDirectory;
            }
        }

        public string GetColor(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Can not be empty", "name");
            }
            // Colors come from GetApp rather than Get, under a key made of Color_ followed by the
            // name.
            return _settings.GetApp(PluginName, ColorPrefix + name);
        }

        public static PluginSettings Instance = new PluginSettings();
    }
}
