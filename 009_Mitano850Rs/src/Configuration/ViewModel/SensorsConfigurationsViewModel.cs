/*
 * Combines the eight per-sensor view models with the shared alarm count and block and unblock
 * times held in one SensorsGeneralInfo. The constructor builds a SensorConfigurationViewModel for
 * each of the first eight entries of generalInfo.SensorConfigurations. The three scalar setters
 * write through to generalInfo, mark this model dirty and raise their change. IsDirty merges this
 * model's own flag with every child's, so an edit inside any sensor makes the whole group dirty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano850Rs.Configuration.Domain;

namespace Telmevio.Mitano850Rs.Configuration.ViewModel
{
    public class SensorsConfigurationsViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly SensorsGeneralInfo _generalInfo;

        /// <summary>
        /// Selectable block-time values, each paired with a display label. BlockTimeOptions hands
        /// out this one shared array.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _blockTimeValues = new KeyValuePair<ushort, string>[]
            {
                new KeyValuePair<ushort, string>(1, "1 мин"),
                new KeyValuePair<ushort, string>(5, "5 мин"),
                new KeyValuePair<ushort, string>(15, "15 мин"),
                new KeyValuePair<ushort, string>(20, "20 мин"),
                new KeyValuePair<ushort, string>(30, "30 мин"),
                new KeyValuePair<ushort, string>(60, "1 час"),
                new KeyValuePair<ushort, string>(120, "2 часа "),
                new KeyValuePair<ushort, string>(240, "4 часа"),
                new KeyValuePair<ushort, string>(480, "8 часов "),
                new KeyValuePair<ushort, string>(720, "12 часов"),
                new KeyValuePair<ushort, string>(1440, "24 часа (сутки)"),
            };

        public string this[string columnName]
        {
            // No per-property errors at this level; every name yields null.
            get { return null; }
        }

        public string Error { get; }

        public override bool IsDirty
        {
            get
            {
                // True if this model or any sensor is dirty. For example, after editing only one
                // sensor's delay this returns true.
                return base.IsDirty || SensorConfigurations.Any(sc => sc.IsDirty);
            }
            // Sets only this model's own flag. Assigning false leaves any dirty child dirty, so
            // the getter can still return true afterwards.
            set { base.IsDirty = value; }
        }

        public KeyValuePair<ushort, string>[] BlockTimeOptions
        {
            get { return _blockTimeValues; }
        }

        public SensorConfigurationViewModel[] SensorConfigurations { get; private set; }

        public ushort SensorConfigurationAlarmCount
        {
            get { return _generalInfo.SensorConfigurationAlarmCount; }
            set
            {
                if (value == _generalInfo.SensorConfigurationAlarmCount)
                    return;
                _generalInfo.SensorConfigurationAlarmCount = value;
                IsDirty = true;
                OnPropertyChanged("SensorConfigurationAlarmCount");
            }
        }

        public ushort SensorConfigurationBlockTime
        {
            get { return _generalInfo.SensorConfigurationBlockTime; }
            set
            {
                if (value == _generalInfo.SensorConfigurationBlockTime)
                    return;
                _generalInfo.SensorConfigurationBlockTime = value;
                IsDirty = true;
                OnPropertyChanged("SensorConfigurationBlockTime");
            }
        }

        public ushort SensorConfigurationUnblockTime
        {
            get { return _generalInfo.SensorConfigurationUnblockTime; }
            set
            {
                if (value == _generalInfo.SensorConfigurationUnblockTime)
                    return;
                _generalInfo.SensorConfigurationUnblockTime = value;
                IsDirty = true;
                OnPropertyChanged("SensorConfigurationUnblockTime");
            }
        }

        public SensorsConfigurationsViewModel(SensorsGeneralInfo generalInfo)
        {
            _generalInfo = generalInfo;
            // The count is fixed at eight, so generalInfo.SensorConfigurations must hold at least
            // eight entries. Each child keeps a reference to its entry, so its edits land in
            // generalInfo.
            SensorConfigurations = new SensorConfigurationViewModel[8];
            int i;
            for (i = 0; i < 8; i++)
                SensorConfigurations[i] = new SensorConfigurationViewModel(_generalInfo.SensorConfigurations[i]);
        }
    }
}
