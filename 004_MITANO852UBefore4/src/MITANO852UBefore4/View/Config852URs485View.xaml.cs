using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.ViewModel;
using Key = Telmevio.Mitano852U4.Configuration.Domain.Key;

namespace Telmevio.Mitano852U4.Configuration.View
{
    /// <summary>
    /// Окно конфигурации ИСТОК 852U (прошивка до версии 4)
    /// </summary>
    public partial class Config852URs485View : UserControl, IConfig852URs485View
    {
        private const string Caption = "ИСТОК 852U";
        private const string FileFilter = "Конфигурация ИСТОК 852U (*.xml)|*.xml";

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
        private MITANO852UBefore4Presenter _presenter;

        public Config852URs485View(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(MITANO852UBefore4Presenter presenter, DeviceMITANO852UBefore4ViewModel model)
        {
            _presenter = presenter;
            DataContext = model;
        }

        public void SetFilters(KeyValuePair<EventTable.Group, bool>[] groups)
        {
            wpGroups.Children.Clear();
            foreach (var group in groups)
            {
                var checkBox = new CheckBox { Content = group.Key.GetName(), IsChecked = group.Value, Tag = group.Key, Margin = new Thickness(2) };
                checkBox.Click += (s, e) => _presenter.ChangeFilter((EventTable.Group)checkBox.Tag, checkBox.IsChecked == true);
                wpGroups.Children.Add(checkBox);
            }
        }

        public void SetTimeFilter(bool isEnabled, DateTime? from, DateTime? to)
        {
            cbTimeFilter.IsChecked = isEnabled;
            tbFilterFrom.Text = from.HasValue ? from.Value.ToString() : string.Empty;
            tbFilterTo.Text = to.HasValue ? to.Value.ToString() : string.Empty;
        }

        public void Close()
        {
            _presenter.Close();
            DataContext = null;
        }

        public Key ShowReadKeyFromReaderDialog(int keyIndex)
        {
            object result;
            if (!ProgressDialogWindow.Execute(_owner, "Приложите ключ к считывателю", _presenter.ReadKeyWorkerMethod, keyIndex, out result))
                return null;
            return result as Key;
        }

        public void ShowErrorForTab(string tabName, string error)
        {
            if (FindName(tabName) is TabItem tab)
                tabs.SelectedItem = tab;
            ShowError(error);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool QueryCloseAndLooseChanges()
        {
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть без сохранения?", Caption,
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        public bool QueryCanDeleteKey(int index)
        {
            return MessageBox.Show(_owner, "Удалить ключ №" + (index + 1) + " из устройства?", Caption,
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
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

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source == tabs && tabs.SelectedItem is TabItem tab && _presenter != null)
                _presenter.SetCurrentPage(tab.Name);
        }

        private void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { DefaultExt = ".xml", Filter = FileFilter, InitialDirectory = PluginSettings.Instance.InitialDirectory };
            if (dialog.ShowDialog(_owner) != true)
                return;
            _presenter.SaveToFile(dialog.FileName);
            PluginSettings.Instance.InitialDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = FileFilter, InitialDirectory = PluginSettings.Instance.InitialDirectory };
            if (dialog.ShowDialog(_owner) != true)
                return;
            _presenter.LoadFromFile(dialog.FileName);
            PluginSettings.Instance.InitialDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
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
            _presenter.ChangeFilter(tbFilterFrom.Text, tbFilterTo.Text);
            _presenter.EnableTimeFilter(cbTimeFilter.IsChecked == true);
        }
    }
}
