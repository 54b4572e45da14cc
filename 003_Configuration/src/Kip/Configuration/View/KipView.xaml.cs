using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Kip.Configuration.ViewModel;

namespace Telmevio.Kip.Configuration.View
{
    /// <summary>
    /// Окно конфигурации КИП
    /// </summary>
    public partial class KipView : UserControl, IConfigKipRs485View
    {
        private readonly Window _owner;
        private KipPresenter _presenter;

        public KipView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(KipPresenter presenter, DeviceKipViewModel viewModel)
        {
            _presenter = presenter;
            DataContext = viewModel;
        }

        public void Close()
        {
            DataContext = null;
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть без сохранения?", "КИП",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "КИП", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowErrorForTab(string tabName, string error)
        {
            if (FindName(tabName) is TabItem tab)
                tabs.SelectedItem = tab;
            ShowError(error);
        }

        public string QueryFileToExport(string defaultExt, string filter)
        {
            var dialog = new SaveFileDialog { DefaultExt = defaultExt, Filter = filter };
            return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source == tabs && tabs.SelectedItem is TabItem tab && _presenter != null)
                _presenter.SetCurrentPage(tab.Name);
        }

        private void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { DefaultExt = ".xml", Filter = "Конфигурация КИП (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.SaveToFile(dialog.FileName);
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = "Конфигурация КИП (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.LoadFromFile(dialog.FileName);
        }

        private void ReadArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ReadArchive();
        }

        private void ExportArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ExportArchiveToComtrade();
        }

        private void TimeFilter_Changed(object sender, RoutedEventArgs e)
        {
            _presenter.ChangeFilter(tbFilterFrom.Text, tbFilterTo.Text);
            _presenter.EnableTimeFilter(cbTimeFilter.IsChecked == true);
        }
    }
}
