using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SdzV3.Configuration.ViewModel;

namespace Telmevio.SdzV3.Configuration.View
{
    /// <summary>
    /// Окно конфигурации СДЗ
    /// </summary>
    public partial class SdzView : UserControl, IConfigSDZRs485View
    {
        private readonly Window _owner;
        private SDZPresenter _presenter;

        public SdzView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(SDZPresenter presenter, DeviceSDZViewModel deviceViewModel)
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
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть без сохранения?", "СДЗ",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        public void ShowError(string error)
        {
            MessageBox.Show(_owner, error, "СДЗ", MessageBoxButton.OK, MessageBoxImage.Error);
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
            var dialog = new SaveFileDialog { DefaultExt = ".xml", Filter = "Конфигурация СДЗ (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.SaveToFile(dialog.FileName);
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = "Конфигурация СДЗ (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.LoadFromFile(dialog.FileName);
        }
    }
}
