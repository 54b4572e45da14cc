/*
 * Reads and writes this plugin's entries in the host application's settings store, under one
 * plugin name. The one shared instance has no store until Bind supplies it, so the properties and
 * GetColor can be used only after Bind. After Unbind they fail until it is bound again.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Windows;

using Telmevio.Mitano.Configuration;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    /// <summary>
    /// Provides strongly typed access to a little portion of the parent application's settings.
    /// </summary>
    public class PluginSettings
    {
        const string PluginName = "MksovTMMeasure2";

        const string ColorPrefix = "Color_";
        const string TimeFilterEnabled = "TimeFilterEnabled";
        const string InitialDirectoryName = "InitialDirectory";

        #region Instance

        /// <summary>
        /// The only instance; the private constructor keeps other code from creating more.
        /// </summary>
        public static PluginSettings Instance = new PluginSettings();

        PluginSettings()
        {
        }

        #endregion

        #region ISettings

        ISettings _settings;

        public void Bind(ISettings settings)
        {
            _settings = settings;
        }

        public void Unbind()
        {
            _settings = null;
        }

        #endregion

        public bool IsTimeFilterEnabled
        {
            get
            {
                string s = _settings.Get(PluginName, TimeFilterEnabled);
                // A missing or empty value means false; any other text must be true or false in
                // any letter case, or bool.Parse throws FormatException.
                return !String.IsNullOrEmpty(s) && bool.Parse(s);
            }
            // Saved as the text True or False.
            set { _settings.Set(PluginName, TimeFilterEnabled, value.ToString(CultureInfo.InvariantCulture)); }
        }

        public string InitialDirectory
        {
            get
            {
                string dir = _settings.Get(PluginName, InitialDirectoryName);
                if (String.IsNullOrEmpty(dir))
                {
                    // Falls back to the user's documents folder when no directory was saved.
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                return dir;
            }
            set { _settings.Set(PluginName, InitialDirectoryName, value); }
        }

        public string GetColor(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException("Can not be empty", "name");
            // Colors are read with GetApp instead of Get, under the key Color_ plus the name; for
            // example, name Red looks up Color_Red.
            return _settings.GetApp(PluginName, ColorPrefix + name);
        }
    }
}
