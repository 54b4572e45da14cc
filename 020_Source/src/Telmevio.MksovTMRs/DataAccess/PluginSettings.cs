/*
 * A process-wide singleton that reads and writes this plugin's settings through an ISettings store
 * under the key MksovTMRs. Bind must come before any property or GetColor is used, since each one
 * dereferences the bound store; Unbind clears it again.
 */
using System;
using System.Globalization;
using Telmevio.Mitano.Configuration;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    public class PluginSettings
    {
        public static PluginSettings Instance = new PluginSettings();
        private ISettings _settings;

        private PluginSettings()
        {
        }

        #region Привязка к менеджеру настроек

        public void Bind(ISettings settings)
        {
            _settings = settings;
        }

        public void Unbind()
        {
            _settings = null;
        }

        #endregion

        #region Конкретные значения

        private const string PluginName = "MksovTMRs";
        private const string ColorPrefix = "Color_";
        private const string TimeFilterEnabled = "TimeFilterEnabled";
        private const string InitialDirectoryName = "InitialDirectory";

        public bool IsTimeFilterEnabled
        {
            get
            {
                var v = _settings.Get(PluginName, TimeFilterEnabled);
                // A missing or empty value means false. Otherwise bool.Parse is used, which throws
                // on text other than true or false; the setter stores True or False.
                return !string.IsNullOrEmpty(v) && bool.Parse(v);
            }
            set
            {
                _settings.Set(PluginName, TimeFilterEnabled,
                    value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public string InitialDirectory
        {
            get
            {
                var v = _settings.Get(PluginName, InitialDirectoryName);
                // An empty value falls back to the user's Personal folder; the fallback is not
                // saved.
                if (String.IsNullOrEmpty(v))
                    v = Environment.GetFolderPath(
                        Environment.SpecialFolder.Personal);
                return v;
            }
            set
            {
                _settings.Set(PluginName, InitialDirectoryName, value);
            }
        }

        public string GetColor(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException(@"Can not be empty", nameof(name));
            // Colors use GetApp, not Get, with the key Color_ plus name, so name Alarm reads
            // Color_Alarm.
            return _settings.GetApp(PluginName, ColorPrefix + name);
        }

        #endregion
    }
}
