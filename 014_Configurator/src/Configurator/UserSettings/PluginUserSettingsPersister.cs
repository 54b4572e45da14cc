/*
 * Stores per-plugin string values in a dictionary inside the user settings, and reads values from
 * a second, application-level dictionary. Both are addressed by the lower-cased key
 * "<plugin>_<value>". Get and Set create and save an empty user dictionary when it is missing.
 */
using System;
using Telmevio.Mitano.Configuration.Properties;

namespace Telmevio.Mitano.Configuration.DataAccess
{
    /// <summary>
    /// Реализация на UserSettings.
    /// </summary>
    public class PluginUserSettingsPersister : ISettings
    {
        /// <summary>
        /// Чтение пользовательской настройки на диске.
        /// </summary>
        public string Get(string pluginName, string valueName)
        {
            // For example, ("Modem", "Port") becomes "modem_port", so lookups ignore case; ("a_b",
            // "c") and ("a", "b_c") map to the same key.
            var name = string.Format("{0}_{1}", pluginName, valueName).ToLower();
            if (Settings.Default.PluginSettings == null)
            {
                Settings.Default.PluginSettings = new SerializableStringDictionary();
                Settings.Default.Save();
            }
            // A missing key yields null rather than an exception.
            return Settings.Default.PluginSettings.ContainsKey(name) ? Settings.Default.PluginSettings[name] : null;
        }

        /// <summary>
        /// Запись пользовательской установки на диск.
        /// </summary>
        public void Set(string pluginName, string valueName, string value)
        {
            if (Settings.Default.PluginSettings == null)
            {
                Settings.Default.PluginSettings = new SerializableStringDictionary();
                Settings.Default.Save();
            }
            var prefix = pluginName + "_" + valueName;
            var name = prefix.ToLower();
            Settings.Default.PluginSettings[name] = value;
            // Each Set is saved immediately, not batched.
            Settings.Default.Save();
        }

        /// <summary>
        /// Получить значение ключа из параметров приложения.
        /// </summary>
        /// <param name="pluginName">Имя плагина.</param>
        /// <param name="valueName">Имя ключа.</param>
        /// <returns>Значение ключа.</returns>
        public string GetApp(string pluginName, string valueName)
        {
            var prefix = pluginName + "_" + valueName;
            var name = prefix.ToLower();
            // Unlike the user dictionary, PluginAppSettings is not created here when it is
            // missing.
            return Settings.Default.PluginAppSettings.ContainsKey(name) ? Settings.Default.PluginAppSettings[name] : null;
        }
    }
}
