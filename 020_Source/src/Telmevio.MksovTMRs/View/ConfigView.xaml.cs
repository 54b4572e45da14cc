using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MksovTMRs.Configuration.ViewModel;

namespace Telmevio.MksovTMRs.Configuration.View
{
    /// <summary>
    /// Окно конфигурации шлюза МКСОВ ТМ RS
    /// </summary>
    public partial class ConfigView : UserControl, IConfigView
    {
        private readonly Window _owner;
        private Presenter _presenter;

        public ConfigView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(Presenter presenter, DeviceViewModel model)
        {
            _presenter = presenter;
            DataContext = model;
        }

        public void Close()
        {
            DataContext = null;
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть без сохранения?", "МКСОВ ТМ RS",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        public string QueryFileToExport(string defaultExtention, string filter)
        {
            var dialog = new SaveFileDialog { DefaultExt = defaultExtention, Filter = filter };
            return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "МКСОВ ТМ RS", MessageBoxButton.OK, MessageBoxImage.Error);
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
            var dialog = new SaveFileDialog { DefaultExt = ".xml", Filter = "Конфигурация МКСОВ ТМ RS (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.SaveToFile(dialog.FileName);
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = "Конфигурация МКСОВ ТМ RS (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.LoadFromFile(dialog.FileName);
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
