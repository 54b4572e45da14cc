/*
 * Presents one zone for binding. It derives a priority-sorted list of known events, a text line
 * and a background brush from the zone's status bytes. When the arm command runs, it raises
 * SetZoneStatus for the owner to act on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Telmevio.BolidS2000pp.Configuration.DataAccess;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.ViewModel
{
	public class ZoneConfigurationViewModel : ViewModelBase
	{
		private readonly ZoneConfiguration _configuration;

		public event Action<ZoneConfiguration, ushort> SetZoneStatus;

		public ICommand SetArmCommand { get; }

		public ZoneConfigurationViewModel(ZoneConfiguration configuration)
		{
			_configuration = configuration;
			SetArmCommand = new RelayCommand(SetArmCommandHandle);
		}

		public int Number => _configuration.Number + 1;

		/// <summary>
		/// Recomputed on every read. Example: status {0x00, 0x6D, 0x25} drops the 0 and puts 0x25
		/// (priority 0x0A) before 0x6D (0x1B). StatusText then starts "37 : " and "109 : ", and the
		/// background comes from Alert.
		/// </summary>
		public BolidEventTable.BolidEventTableItem[] Status => _configuration.Status
			.Where(s => s != 0)
			.Select(BolidEventTable.GetItem)
			.Where(i => i != null)
			.OrderBy(t => t.Priority)
			.ToArray();

		public string StatusText => string.Join(", ", Status.Select(s => s.Code + " : " + s.DescriptionForZone));

		/// <summary>
		/// With no known events the brush is DarkGray. Otherwise BrushConverter parses the colour
		/// string configured for the first event's category.
		/// </summary>
		public Brush StatusBgBrush => Status == null || Status.Length == 0 ? Brushes.DarkGray : GetBrush(PluginSettings.Instance.GetColor(Status[0].Background.ToString()));

		private void SetArmCommandHandle(object status)
		{
			// A parameter that does not parse as ushort is ignored. A positive value sends 0x18
			// and zero sends 0x6D.
			if (!ushort.TryParse(status.ToString(), out var c))
				return;

			SetZoneStatus?.Invoke(_configuration, c > 0 ? (ushort) 0x18 : (ushort) 0x6D);
		}

		/// <summary>
		/// All three notifications are needed because Status, StatusText and StatusBgBrush are
		/// computed from the stored bytes.
		/// </summary>
		public void SetStatus(byte[] status)
		{
			_configuration.Status = status;
			OnPropertyChanged(nameof(Status));
			OnPropertyChanged(nameof(StatusText));
			OnPropertyChanged(nameof(StatusBgBrush));
		}

		private static Brush GetBrush(string value)
		{
			BrushConverter bc = new BrushConverter();
			return (Brush) bc.ConvertFrom(value);
		}
	}
}
