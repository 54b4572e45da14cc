using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SkzLoraBridge.Configuration.ViewModel;

namespace Telmevio.SkzLoraBridge.Configuration.View
{
    /// <summary>
    /// Окно конфигурации моста СКЗ LoRa
    /// </summary>
    public partial class SkzLoraBridgeView : UserControl, IConfigSkzLoraBridgeRs485View
    {
        private readonly Window _owner;
        private SkzLoraBridgePresenter _presenter;

        public SkzLoraBridgeView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(SkzLoraBridgePresenter presenter, DeviceSkzLoraBridgeViewModel deviceViewModel)
        {
            _presenter = presenter;
            DataContext = deviceViewModel;
        }

        public void Close()
        {
            DataContext = null;
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть без сохранения?", "Мост СКЗ LoRa",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        public void ShowError(string error)
        {
            MessageBox.Show(_owner, error, "Мост СКЗ LoRa", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowErrorForTab(string tabName, string error)
        {
            if (FindName(tabName) is TabItem tab)
                tabs.SelectedItem = tab;
            ShowError(error);
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source == tabs && tabs.SelectedItem is TabItem tab && _presenter != null)
                _presenter.SetCurrentPage(tab.Name);
        }

        private void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { DefaultExt = ".xml", Filter = "Конфигурация моста СКЗ LoRa (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.SaveToFile(dialog.FileName);
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = "Конфигурация моста СКЗ LoRa (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.LoadFromFile(dialog.FileName);
        }

        private void UpdateSerialNumber_Click(object sender, RoutedEventArgs e)
        {
            ((DeviceSkzLoraBridgeViewModel)DataContext).UpdateSerialNumber();
        }

        private void ReadArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ReadArchive();
        }

        private void TimeFilter_Changed(object sender, RoutedEventArgs e)
        {
            _presenter.ChangeFilter(tbFilterFrom.Text, tbFilterTo.Text);
            _presenter.EnableTimeFilter(cbTimeFilter.IsChecked == true);
        }
    }
}
