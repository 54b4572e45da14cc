/*
 * Presents one SectionConfiguration as a row with a one-based number, its active event codes with
 * descriptions and background brushes, and an arm command. The command raises SetSectionStatus,
 * which DeviceBolidS2000ppViewModel forwards to the presenter. Fresh status bytes arrive through
 * SetStatus, which refreshes the derived properties.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Telmevio.BolidS2000pp.Configuration.DataAccess;
using static Telmevio.BolidS2000pp.Configuration.DataAccess.BolidEventTable;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.ViewModel
{
    public class SectionConfigurationViewModel : ViewModelBase
    {
        private readonly SectionConfiguration          _configuration;

        public event Action<SectionConfiguration, ushort> SetSectionStatus;

        public SectionConfigurationViewModel(SectionConfiguration configuration)
        {
            _configuration      = configuration;
            SetArmCommand       = new RelayCommand(SetArmCommandHandle);
        }

        public ICommand SetArmCommand { get; }

        /// <summary>
        /// Stored numbers start at 0; displayed numbers start at 1.
        /// </summary>
        public int Number => _configuration.Number + 1;

        /// <summary>
        /// Recomputed on every read: zero bytes and codes that BolidEventTable does not know are
        /// dropped, and the rest are sorted by Priority.
        /// </summary>
        public BolidEventTableItem[] Status => _configuration.Status.Where(s => s != 0).Select(BolidEventTable.GetItem).Where(i => i != null).OrderBy(t => t.Priority).ToArray();
        
        public string StatusText => string.Join(", ", Status.Select(s => s.Code + " : " + s.DescriptionForSection));

        public Brush[] StatusBgBrush
        {
            get
            {
                if (Status == null || Status.Length == 0)
                {
                    // With no active events, two gray brushes are returned.
                    return new[] {Brushes.DarkGray, Brushes.DarkGray};
                }

                // Each item's background name is resolved to a color string through the plugin
                // settings, then turned into a brush.
                return Status.Select(s => s.Background.ToString()).Select(PluginSettings.Instance.GetColor).Select(GetBrush).ToArray();
            }
        }

        private void SetArmCommandHandle(object status)
        {
            // A parameter that does not parse as a ushort is ignored.
            if (!ushort.TryParse(status.ToString(), out ushort isArm))
            {
                return;
            }

            // Any value above 0 sends 0x18; 0 sends 0x6D.
            SetSectionStatus?.Invoke(_configuration, isArm > 0 ? (ushort) 0x18 : (ushort) 0x6D);
        }

        public void SetStatus(byte[] status)
        {
            _configuration.Status = status;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusBgBrush));
        }

        private static Brush GetBrush(string value)
        {
            // Blank colors fall back to gray; other strings go through BrushConverter, e.g.
            // "#FF0000" or a named color.
            if (string.IsNullOrWhiteSpace(value))
            {
                return Brushes.DarkGray;
            }

            var converter = new BrushConverter();
            return (Brush) converter.ConvertFrom(value);
        }
    }
}
