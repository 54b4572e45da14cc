/*
 * Keeps this plugin's settings in an ISettings store under the section "MitanoV1". These cover the
 * archive group filter, the time-filter flag, the initial directory and app colours. There is one
 * shared Instance. Bind must run before any other member, because they all use _settings or the
 * cached _filter dictionary, and Unbind clears only _settings.
 */
using System.Globalization;
using System.Linq;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
    public class PluginSettings
    {
        private const string PluginName = "MitanoV1";
        private const string ArchiveFilterGroupPrefix = "AchiveFilterGroup";
        private const string ColorPrefix = "Color_";
        private const string TimeFilterEnabled = "TimeFilterEnabled";
        private const string InitialDirectoryName = "InitialDirectory";
        private ISettings _settings;

        public static PluginSettings Instance = new PluginSettings();

        private PluginSettings()
        {
        }

        public void Bind(ISettings settings)
        {
            _settings = settings;
            // Reads a flag for every EventTable.Group value. If the stored value is missing or not
            // a valid bool, the group counts as selected and "True" is saved for it. The key is
            // the prefix plus the enum name, so a group named X uses "AchiveFilterGroupX".
            _filter = System.Enum.GetValues(typeof(EventTable.Group)).Cast<EventTable.Group>().Select(v =>
            {
                if (bool.TryParse(_settings.Get(PluginName, GetGroupValueName(v)), out bool isSelected) == false)
                {
                    bool? b = null;
                    isSelected = b ?? true;
                    SaveGroupSelection(v, true);
                }

                return new { Group = v, IsSelected = isSelected };
            }).ToDictionary(v => v.Group, v => v.IsSelected);
        }

        public void Unbind()
        {
            _settings = null;
        }

        public bool IsTimeFilterEnabled
        {
            get
            {
                string value = _settings.Get(PluginName, TimeFilterEnabled);
                // A missing or empty value means false. Any other text that is not "True" or
                // "False" makes bool.Parse throw.
                return !string.IsNullOrEmpty(value) && bool.Parse(value);
            }
            set => _settings.Set(PluginName, TimeFilterEnabled, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns a new array copy of the filter pairs, so callers can't change _filter through
        /// it.
        /// </summary>
        public System.Collections.Generic.KeyValuePair<EventTable.Group, bool>[] ArchiveFilterGroups => _filter.ToArray();

        public string InitialDirectory
        {
            get
            {
                var dir = _settings.Get(PluginName, InitialDirectoryName);
                if (string.IsNullOrEmpty(dir))
                {
                    // With no saved directory, it falls back to the user's Personal folder.
                    dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }

                return dir;
            }
            set => _settings.Set(PluginName, InitialDirectoryName, value);
        }

        public bool IsArchiveFilterGroupSelected(EventTable.Group group)
        {
            // Reads the cached value without touching the store, and depends on Bind having filled
            // _filter.
            return _filter[group];
        }

        public void SelectArchiveFilterGroup(EventTable.Group group, bool isSelected)
        {
            // Writes to the store only when the value changes.
            if (isSelected == _filter[group]) return;
            _filter[group] = isSelected;
            SaveGroupSelection(group, isSelected);
        }

        public string GetColor(string name)
        {
            // Empty or null names are rejected. The value is read with GetApp under the "Color_"
            // prefix.
            if (string.IsNullOrEmpty(name)) 
                throw new System.ArgumentException("Can not be empty", nameof(name));

            return _settings.GetApp(PluginName, ColorPrefix + name);
        }

        private void SaveGroupSelection(EventTable.Group group, bool isSelected)
        {
            _settings.Set(PluginName, GetGroupValueName(group), isSelected.ToString(CultureInfo.InvariantCulture));
        }

        private static string GetGroupValueName(EventTable.Group group)
        {
            return ArchiveFilterGroupPrefix + System.Enum.GetName(typeof(EventTable.Group), group);
        }

        private System.Collections.Generic.Dictionary<EventTable.Group, bool> _filter;
    }
}
