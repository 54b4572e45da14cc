/*
 * Keeps this plugin's user settings in a shared ISettings store under the section MitanoV1:
 * selected archive event groups, the time-filter switch, the last directory and named colours.
 * Bind must be called on the single Instance first. Bind loads every EventTable.Group selection
 * into a dictionary; later reads come from that dictionary, and changes are written through to the
 * store. The other values are read from and written to the store on every access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
    public class PluginSettings
    {
        private const string PluginName = "MitanoV1";
        /// <summary>
        /// A stored key is this prefix plus the enum member name, so renaming either one leaves
        /// earlier selections unread, and those groups fall back to selected.
        /// </summary>
        private const string ArchiveFilterGroupPrefix = "AchiveFilterGroup";
        private const string ColorPrefix = "Color_";
        private const string TimeFilterEnabled = "TimeFilterEnabled";
        private const string InitialDirectoryName = "InitialDirectory";

        public static PluginSettings Instance = new PluginSettings();

        private ISettings _settings;
        private Dictionary<EventTable.Group, bool> _filter;

        private PluginSettings()
        {
        }

        public void Bind(ISettings settings)
        {
            this._settings = settings;
            this._filter = Enum.GetValues(typeof(EventTable.Group)).Cast<EventTable.Group>().Select(v =>
            {
                // A missing or non-boolean stored value yields null here. Such a group defaults to
                // selected and that default is written back, so after Bind the store holds an
                // entry for every group.
                bool? isSelected = bool.TryParse(this._settings.Get(PluginName, GetGroupValueName(v)), out bool param) ? param : default(bool?);
                if(isSelected == null)
                {
                    isSelected = true;
                    this.SaveGroupSelection(v, true);
                }

                return new { Group = v, IsSelected = isSelected.Value };
            }).ToDictionary(v => v.Group, v => v.IsSelected);
        }

        public void Unbind()
        {
            // Only the store is dropped; the cached filter stays. ArchiveFilterGroups and
            // IsArchiveFilterGroupSelected keep working, but members that use _settings throw
            // until Bind runs again.
            this._settings = null;
        }

        public bool IsTimeFilterEnabled
        {
            get
            {
                string value = this._settings.Get(PluginName, TimeFilterEnabled);

                // An absent or empty value means disabled; any other text must parse as a boolean,
                // or bool.Parse throws.
                return !string.IsNullOrEmpty(value) && bool.Parse(value);
            }
            set
            {
                this._settings.Set(PluginName, TimeFilterEnabled, value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public KeyValuePair<EventTable.Group, bool>[] ArchiveFilterGroups
        {
            get
            {
                return this._filter.ToArray();
            }
        }

        public string InitialDirectory
        {
            get
            {
                string result = this._settings.Get(PluginName, InitialDirectoryName);
                if (string.IsNullOrEmpty(result))
                {
                    // The fallback is not saved, so the store stays empty until a directory is
                    // assigned.
                    result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }

                return result;
            }
            set
            {
                this._settings.Set(PluginName, InitialDirectoryName, value);
            }
        }

        public bool IsArchiveFilterGroupSelected(EventTable.Group group)
        {
            return this._filter[group];
        }

        public void SelectArchiveFilterGroup(EventTable.Group group, bool isSelected)
        {
            // Unchanged values skip the store write. The indexer finds every defined Group,
            // because Bind filled the dictionary from all of them.
            if(isSelected == this._filter[group])
            {
                return;
            }

            this._filter[group] = isSelected;
            this.SaveGroupSelection(group, isSelected);
        }

        public string GetColor(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                throw new ArgumentException($"Can not be empty", nameof(name));
            }

            return _settings.GetApp(PluginName, ColorPrefix + name);
        }

        private void SaveGroupSelection(EventTable.Group group, bool isSelected)
        {
            this._settings.Set(PluginName, GetGroupValueName(group), isSelected.ToString(CultureInfo.InvariantCulture));
        }

        private static string GetGroupValueName(EventTable.Group group)
        {
            return ArchiveFilterGroupPrefix + Enum.GetName(typeof(EventTable.Group), group);
        }
    }
}
