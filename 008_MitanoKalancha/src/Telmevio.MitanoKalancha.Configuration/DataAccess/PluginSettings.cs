/*
 * A single shared instance that keeps plugin preferences in an external ISettings store, all under
 * one section name. It holds the archive filter choices, the time-filter switch, the initial
 * directory and the colour lookup. Bind must be called before any other member, because they all
 * use _settings or the filter dictionary it builds. Bind loads one flag for every EventTable.Group
 * value into memory. SelectArchiveFilterGroup updates that cache and writes the change back, while
 * the time-filter and directory properties read and write the store directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;

namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    public class PluginSettings
    {
        /// <summary>
        /// Every key this class stores is filed under this section name.
        /// </summary>
        const string PluginName = "MitanoV1";
        const string ArchiveFilterGroupPrefix = "AchiveFilterGroup";
        const string ColorPrefix = "Color_";
        private const string TimeFilterEnabled = "TimeFilterEnabled";
        private const string InitialDirectoryName = "InitialDirectory";
        private Telmevio.Mitano.Configuration.ISettings _settings;
        private Dictionary<EventTable.Group, bool> _filter;

        /// <summary>
        /// Being private, the constructor leaves Instance as the only way to get a PluginSettings.
        /// </summary>
        private PluginSettings()
        {
        }

        public void Bind(Telmevio.Mitano.Configuration.ISettings settings)
        {
            _settings = settings;
            // Builds one dictionary entry for every value of EventTable.Group, so after Bind the
            // indexers below can find every defined group.
            _filter = Enum.GetValues(typeof (EventTable.Group))
                          .Cast<EventTable.Group>()
                          .Select(v =>
                          {
                              bool isSelected;
                              // If a value is missing or does not parse, it becomes null and then
                              // defaults to selected and is written back. A stored "False" stays
                              // false, while an empty or "yes" value turns into "True".
                              bool? value = bool.TryParse(_settings.Get(PluginName, GetGroupValueName(v)), out isSelected) ? isSelected : (bool?) null;
                              if (!value.HasValue)
                              {
                                  value = true;
                                  SaveGroupSelection(v, true);
                              }
                              return new { Group = v, IsSelected = value.Value };
                          })
                          .ToDictionary(v => v.Group, v => v.IsSelected);
        }

        public void Unbind()
        {
            // Only the store is dropped and the filter cache survives, so reading a selection
            // still works afterwards, but any member that touches _settings throws
            // NullReferenceException.
            _settings = null;
        }

        public bool IsTimeFilterEnabled
        {
            get
            {
                string value = _settings.Get(PluginName, TimeFilterEnabled);
                // An empty or missing value means disabled. Any other text goes through
                // bool.Parse, so a non-boolean string throws FormatException here instead of
                // falling back to a default as Bind does.
                return !string.IsNullOrEmpty(value) && bool.Parse(value);
            }
            // Written as "True" or "False" using the invariant culture, which bool.Parse above
            // reads back.
            set { _settings.Set(PluginName, TimeFilterEnabled, value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// A public static field created when the type initialises. The object is unbound until
        /// Bind runs.
        /// </summary>
        public static PluginSettings Instance = new PluginSettings();

        public KeyValuePair<EventTable.Group, bool>[] ArchiveFilterGroups
        {
            // Returns a copy, so callers cannot change the cached selections without going through
            // SelectArchiveFilterGroup.
            get { return _filter.ToArray(); }
        }

        public string InitialDirectory
        {
            get
            {
                string v = _settings.Get(PluginName, InitialDirectoryName);
                if (string.IsNullOrEmpty(v))
                {
                    // When nothing is stored, it falls back to the user's Personal folder, and
                    // that fallback is not saved.
                    v = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                return v;
            }
            set { _settings.Set(PluginName, InitialDirectoryName, value); }
        }

        public bool IsArchiveFilterGroupSelected(EventTable.Group group)
        {
            return _filter[@group];
        }
        public void SelectArchiveFilterGroup(EventTable.Group group, bool isSelected)
        {
            // Writes to the store only when the selection really changes.
            if (isSelected == _filter[@group])
                return;
            _filter[@group] = isSelected;
            SaveGroupSelection(group, isSelected);
        }

        private void SaveGroupSelection(EventTable.Group group, bool isSelected)
        {
            _settings.Set(PluginName, GetGroupValueName(group), isSelected.ToString(CultureInfo.InvariantCulture));
        }

        private static string GetGroupValueName(EventTable.Group group)
        {
            // The key is the prefix followed by the enum member name, so a group named X is stored
            // as "AchiveFilterGroupX".
            return ArchiveFilterGroupPrefix + Enum.GetName(typeof (EventTable.Group), group);
        }

        public string GetColor(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Can not be empty", "name");
            // Colours are read with GetApp instead of Get, under "Color_" plus the name. An empty
            // or null name is rejected before any lookup.
            return _settings.GetApp(PluginName, ColorPrefix + name);
        }
    }
}
