using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano852U.Configuration.ViewModel;

namespace Telmevio.Mitano852U.Configuration.View
{
    /// <summary>
    /// Страница настройки прибора ИСТОК 852U (с версии ПО 4)
    /// </summary>
    public partial class Mitano852UView : UserControl, IMitano852UView
    {
        public static KeyValuePair<DevicesTypes, string>[] Rs485TypeOptions { get; } =
        {
            new KeyValuePair<DevicesTypes, string>(DevicesTypes.Unknown, "Не выбран"),
            new KeyValuePair<DevicesTypes, string>(DevicesTypes.MITANO850Rs, DevicesTypes.MITANO850Rs.GetDescription()),
            new KeyValuePair<DevicesTypes, string>(DevicesTypes.MITANODtr, DevicesTypes.MITANODtr.GetDescription()),
            new KeyValuePair<DevicesTypes, string>(DevicesTypes.BolidS2000PP, DevicesTypes.BolidS2000PP.GetDescription())
        };

        private readonly Window _owner;
        private Mitano852UPresenter _presenter;

        public Mitano852UView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(Mitano852UPresenter presenter, DeviceMITANO852UViewModel viewModel)
        {
            _presenter = presenter;
            DataContext = viewModel;
        }

        public void Close()
        {
            Dispatcher.Invoke(new Action(() => DataContext = null));
        }

        public void ShowError(string message)
        {
            Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(_owner, message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error)));
        }

        public bool ShowProgressDialog(string title, Action<WorkerInfo> work)
        {
            return ProgressDialogWindow.Execute(_owner, title, work);
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != tabs || _presenter == null) return;
            var tab = tabs.SelectedItem as TabItem;
            if (tab != null) _presenter.SetCurrentPage(tab.Name);
        }

        private void Rs485_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = DataContext as DeviceMITANO852UViewModel;
            if (model == null) return;
            model.RsIntegrationConfig.SelectedConfig = dgRs485.SelectedItems.OfType<Rs485DeviceConfigurationViewModel>().ToArray();
        }
    }
}
