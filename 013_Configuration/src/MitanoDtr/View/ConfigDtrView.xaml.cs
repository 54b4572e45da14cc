using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MitanoDtr.Configuration.Domain;
using Telmevio.MitanoDtr.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.MitanoDtr.Configuration.View
{
    /// <summary>
    /// Окно настройки ИСТОК DTR.
    /// </summary>
    public partial class ConfigDtrView : UserControl, IConfigDtrView
    {
        private readonly Window _owner;
        private MitanoDtrPresenter _presenter;

        public ConfigDtrView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(MitanoDtrPresenter presenter, DeviceMitanoDtrViewModel model)
        {
            _presenter = presenter;
            DataContext = model;
        }

        public void SetFilters(KeyValuePair<EventTable.Group, bool>[] groups)
        {
            FilterGroups.Items.Clear();
            foreach (var group in groups)
            {
                var checkBox = new CheckBox { Content = group.Key.GetName(), IsChecked = group.Value, Tag = group.Key, Margin = new Thickness(2) };
                checkBox.Click += (s, e) => _presenter.ChangeFilter((EventTable.Group)checkBox.Tag, checkBox.IsChecked == true);
                FilterGroups.Items.Add(checkBox);
            }
        }

        public void SetTimeFilter(bool isEnabled, DateTime? from, DateTime? to)
        {
            TimeFilterCheckBox.IsChecked = isEnabled;
            FilterFrom.Text = from.HasValue ? from.Value.ToString("d") : "";
            FilterTo.Text = to.HasValue ? to.Value.ToString("d") : "";
        }

        public void Close()
        {
            DataContext = null;
        }

        public void ShowErrorForTab(string tabName, string error)
        {
            Tabs.SelectedItem = Tabs.Items.Cast<TabItem>().FirstOrDefault(t => (string)t.Tag == tabName);
            ShowError(error);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть и потерять изменения?", "Закрытие",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tab = Tabs.SelectedItem as TabItem;
            if (e.OriginalSource == Tabs && tab != null && _presenter != null)
                _presenter.SetCurrentPage((string)tab.Tag);
        }

        private void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { DefaultExt = ".xml", Filter = "Файлы конфигурации (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.SaveToFile(dialog.FileName);
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = "Файлы конфигурации (*.xml)|*.xml" };
            if (dialog.ShowDialog(_owner) != true)
                return;
            try
            {
                _presenter.LoadFromFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowError("Не удалось загрузить файл.\n\n" + ex.Message);
            }
        }

        private void ReadArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ReadArchive();
        }

        private void TimeFilter_Click(object sender, RoutedEventArgs e)
        {
            _presenter.EnableTimeFilter(TimeFilterCheckBox.IsChecked == true);
        }

        private void TimeFilterText_LostFocus(object sender, RoutedEventArgs e)
        {
            _presenter.ChangeFilter(FilterFrom.Text, FilterTo.Text);
        }
    }
}
