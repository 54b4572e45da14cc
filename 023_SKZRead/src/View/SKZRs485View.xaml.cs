using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SKZV2.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.ViewModel;

namespace Telmevio.SKZV2.Configuration.View
{
    /// <summary>
    /// Окно настроек СКЗ: кнопки действий и страницы "Общие", "Состояние", "Архив"
    /// </summary>
    public partial class SKZRs485View : UserControl, IConfigSKZRs485View
    {
        private SKZPresenter _presenter;

        public SKZRs485View()
        {
            InitializeComponent();
        }

        public void Bind(SKZPresenter presenter, DeviceSKZViewModel model)
        {
            _presenter = presenter;
            DataContext = model;
        }

        public void Close()
        {
            _presenter?.Close();
            DataContext = null;
        }

        public void ShowErrorForTab(string tabName, string error)
        {
            foreach (TabItem tab in tabs.Items)
            {
                if (tab.Name == tabName)
                    tabs.SelectedItem = tab;
            }
            ShowError(error);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(Window.GetWindow(this), message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(Window.GetWindow(this), "Изменения не записаны в устройство. Закрыть без записи?", "Закрытие",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(Window.GetWindow(this), title, workerMethod);
        }

        public string QueryFileToExport(string defaultExtention, string filter)
        {
            var dialog = new SaveFileDialog
            {
                DefaultExt = defaultExtention,
                Filter = filter,
                InitialDirectory = PluginSettings.Instance.InitialDirectory
            };
            return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
        }

        private void Tabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source != tabs || _presenter == null || !(tabs.SelectedItem is TabItem tab))
                return;
            _presenter.SetCurrentPage(tab.Name);
        }

        private void SaveToFile_OnClick(object sender, RoutedEventArgs e)
        {
            var fileName = QueryFileToExport(".xml", "Файлы настроек (*.xml)|*.xml");
            if (string.IsNullOrEmpty(fileName))
                return;
            _presenter.SaveToFile(fileName);
        }

        private void LoadFromFile_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Файлы настроек (*.xml)|*.xml",
                InitialDirectory = PluginSettings.Instance.InitialDirectory
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            _presenter.LoadFromFile(dialog.FileName);
        }

        private void Filter_OnChanged(object sender, RoutedEventArgs e)
        {
            if (_presenter == null)
                return;
            _presenter.EnableTimeFilter(cbFilter.IsChecked == true);
            _presenter.ChangeFilter(tbFrom.Text, tbTo.Text);
        }
    }
}
