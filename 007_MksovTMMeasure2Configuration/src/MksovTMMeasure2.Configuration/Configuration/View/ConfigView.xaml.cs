using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MksovTMMeasure2.Configuration.Domain;
using Telmevio.MksovTMMeasure2.Configuration.ViewModel;

namespace Telmevio.MksovTMMeasure2.Configuration.View
{
    /// <summary>
    /// Окно конфигурации модуля МКСОВ ТМ Measure2
    /// </summary>
    public partial class ConfigView : UserControl, IConfigView
    {
        private readonly Window _owner;
        private Presenter _presenter;

        public ConfigView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
            cbChannelType1.ItemsSource = cbChannelType2.ItemsSource = Enum.GetValues(typeof(DiscreteInChannelType));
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

        public void ShowErrorForTab(string tabName, string error)
        {
            if (FindName(tabName) is TabItem tab)
                tabs.SelectedItem = tab;
            ShowError(error);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "МКСОВ ТМ", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть без сохранения?", "МКСОВ ТМ",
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

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source == tabs && tabs.SelectedItem is TabItem tab && _presenter != null)
                _presenter.SetCurrentPage(tab.Name);
        }

        private void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { DefaultExt = ".xml", Filter = "Конфигурация (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.SaveToFile(dialog.FileName);
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = "Конфигурация (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.LoadFromFile(dialog.FileName);
        }

        private void ReadArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ReadArchive();
        }
    }
}
