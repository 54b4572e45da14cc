/*
 * Migrates user settings once after the program version changes, then deletes per-user settings
 * folders left by older versions. Upgrade copies the previous values through the settings class,
 * clears the UpgradeRequired flag and saves before deleting anything. DeletePrevSettings uses
 * ParseVersion to decide which sibling folders to remove.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Telmevio.Mitano.Configuration.Properties;


namespace Telmevio.Mitano.Configuration.DataAccess
{
    /// <summary>
    /// Миграция данных из старых версий кофига при изменении версии программы.
    /// </summary>
    public static class UserSettingsUpgrader
    {
        /// <summary>
        /// Обновление настроек.
        /// </summary>
        public static void Upgrade()
        {
            if (!Settings.Default.UpgradeRequired) return;

            // Перенос настроек в блок с текущей версией
            Settings.Default.Upgrade();
            Settings.Default.UpgradeRequired = false;
            Settings.Default.Save();

            // Удаление предыдущей версии
            DeletePrevSettings();
        }

        /// <summary>
        /// Удаление предыдущей версии.
        /// </summary>
        private static void DeletePrevSettings()
        {
            var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            // Пример имени файла C:\Users\admin\AppData\Roaming\Company\Mitano.Configurator\1.0.0.0
            // ReSharper disable AssignNullToNotNullAttribute
            var appDataPath = Path.GetDirectoryName(cfg.FilePath);  // 1.0.0.0
            if (appDataPath == null) return;
            // Two levels up from the user config file: the file's folder is named by the version,
            // and that folder's parent holds one such folder per version.
            var companyAppDataPath = Path.GetDirectoryName(appDataPath);  // C:\Users\admin\AppData\Roaming\Company\Mitano.Configurator
            if (companyAppDataPath == null) return;
            var subDirs = Directory.GetDirectories(companyAppDataPath);  // [0] C:\Users\admin\AppData\Roaming\Company\Mitano.Configurator\1.0.0.0
            var currentAssemblyVersion = Assembly.GetCallingAssembly().GetName().Version;
            foreach (var subdir in subDirs)
            {
                // Удалить предыдущую версию
                var subdirName = Path.GetFileName(subdir);
                Version newVer;
                if (subdirName == null
                    || !ParseVersion(subdirName, out newVer)
                    || newVer >= currentAssemblyVersion) continue;
                // Deletes recursively; an IO failure here propagates out of Upgrade after the
                // cleared flag has already been saved.
                Directory.Delete(subdir, true);
            }
            // ReSharper restore AssignNullToNotNullAttribute
        }

        /// <summary>
        /// Разобрать строку с версией.
        /// </summary>
        private static bool ParseVersion(string text, out Version version)
        {
            if (text == null) throw new ArgumentNullException("text");
            version = null;
            var split = text.Split(new[] { '.' });
            // "1.0.0" and "1.0.0.0.1" fail here, and each of the four parts must also parse as an
            // int.
            if (split.Length != 4) return false;
            int major;
            if (!int.TryParse(split[0], out major)) return false;
            int minor;
            if (!int.TryParse(split[1], out minor)) return false;
            int build;
            if (!int.TryParse(split[2], out build)) return false;
            int revision;
            if (!int.TryParse(split[3], out revision)) return false;
            version = new Version(major, minor, build, revision);
            return true;
        }
    }
}
