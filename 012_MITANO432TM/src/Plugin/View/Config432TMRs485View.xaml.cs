using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano432Tm.Configuration.DataAccess;
using Telmevio.Mitano432Tm.Configuration.Domain;
using Telmevio.Mitano432Tm.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using PluginSettings = Telmevio.Mitano432Tm.Configuration.DataAccess.PluginSettings;

namespace Telmevio.Mitano432Tm.Configuration.View
{
    /// <summary>
    /// Окно настроек ИСТОК 432TM
    /// </summary>
    public partial class Config432TMRs485View : UserControl, IConfig432TMRs485View
    {
        public static readonly KeyValuePair<byte, string>[] KeyFunctionOptions =
        {
            new KeyValuePair<byte, string>((byte)KeyFunctions.NotUsed, "Не используется"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.Arm, "Постановка"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.Disarm, "Снятие"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.ArmAndDisarm, "Постановка и снятие"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.DisarmUnderPressure, "Снятие под принуждением"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.RapidResponseTeamComing, "Прибытие ГБР")
        };

        private readonly Window _owner;
        private IISTOK432TMPresenter _presenter;

        public Config432TMRs485View(Window owner)
        {
            InitializeComponent();
            _owner = owner;
        }

        public void Bind(IISTOK432TMPresenter presenter, DeviceMITANO432TMViewModel model)
        {
            _presenter = presenter;
            DataContext = model;
        }

        public void SetFilters(KeyValuePair<EventTable.Group, bool>[] groups)
        {
            wpGroups.Children.Clear();
            foreach (var pair in groups)
            {
                var group = pair.Key;
                var checkBox = new CheckBox { Content = group.GetName(), IsChecked = pair.Value, Margin = new Thickness(2) };
                checkBox.Click += (s, e) => _presenter.ChangeFilter(group, checkBox.IsChecked == true);
                wpGroups.Children.Add(checkBox);
            }
        }

        public void SetTimeFilter(bool isEnabled, DateTime? from, DateTime? to)
        {
            cbTimeFilter.IsChecked = isEnabled;
            tbFilterFrom.Text = from?.ToString() ?? "";
            tbFilterTo.Text = to?.ToString() ?? "";
        }

        public void Close()
        {
            _presenter?.Close();
        }

        public Key ShowReadKeyFromReaderDialog(int keyIndex)
        {
            object result;
            return ProgressDialogWindow.Execute(_owner, "Считывание ключа", _presenter.ReadKeyWorkerMethod, keyIndex, out result) ? result as Key : null;
        }

        public void ShowErrorForTab(string tabName, string error)
        {
            var tab = FindName(tabName) as TabItem;
            if (tab != null)
                tab.IsSelected = true;
            ShowError(error);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(_owner, "Изменения не записаны в прибор и будут потеряны. Закрыть?", "Закрытие", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        public bool QueryCanDeleteKey(int index)
        {
            return MessageBox.Show(_owner, "Удалить ключ №" + (index + 1) + "?", "Удаление ключа", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public byte[] EditKeyId(byte[] id)
        {
            return KeyIdWindow.Edit(_owner, id);
        }

        public string QueryFileToExport(string defaultExtention, string filter)
        {
            var dialog = new SaveFileDialog { DefaultExt = defaultExtention, Filter = filter, InitialDirectory = PluginSettings.Instance.InitialDirectory };
            return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
        }

        public void SaveAllToFile()
        {
            var fileName = QueryFileToExport(".xml", "Файлы конфигурации (*.xml)|*.xml");
            if (fileName != null)
                _presenter.SaveToFile(fileName);
        }

        public uint QueryTempPassword()
        {
            var window = new TempPasswordWindow { Owner = _owner };
            return window.ShowDialog() == true ? window.Password : 0;
        }

        public bool QueryDeviceDisconnectedWhenSave()
        {
            return MessageBox.Show(_owner, "Прибор будет отключён от линии на время записи. Продолжить?", "Запись", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool QuerySaveAllToFile()
        {
            return MessageBox.Show(_owner, "Сохранить несохранённые изменения в файл?", "Сохранение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == tabs && _presenter != null && tabs.SelectedItem is TabItem tab)
                _presenter.SetCurrentPage(tab.Name);
        }

        private void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            SaveAllToFile();
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Файлы конфигурации (*.xml)|*.xml", InitialDirectory = PluginSettings.Instance.InitialDirectory };
            if (dialog.ShowDialog(_owner) == true)
                _presenter.LoadFromFile(dialog.FileName);
        }

        private void ReadArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ReadArchive();
        }

        private void ExportArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ExportArchiveToPdf();
        }

        private void TimeFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (_presenter == null)
                return;
            _presenter.EnableTimeFilter(cbTimeFilter.IsChecked == true);
            _presenter.ChangeFilter(tbFilterFrom.Text, tbFilterTo.Text);
        }
    }
}
