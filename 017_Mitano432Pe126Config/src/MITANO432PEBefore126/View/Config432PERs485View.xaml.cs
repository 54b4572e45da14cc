using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano432Pe126.Configuration.Domain;
using Telmevio.Mitano432Pe126.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano432Pe126.Configuration.View
{
    /// <summary>
    /// Окно настройки ИСТОК 432PE (до версии 1.26).
    /// </summary>
    public partial class Config432PERs485View : UserControl, IConfig432PERs485View
    {
        public static readonly KeyValuePair<KeyFunctions, string>[] KeyFunctionOptions =
        {
            new KeyValuePair<KeyFunctions, string>(KeyFunctions.NotUsed, "Не используется"),
            new KeyValuePair<KeyFunctions, string>(KeyFunctions.Set, "Постановка"),
            new KeyValuePair<KeyFunctions, string>(KeyFunctions.Remove, "Снятие"),
            new KeyValuePair<KeyFunctions, string>(KeyFunctions.SetRemove, "Постановка и снятие"),
            new KeyValuePair<KeyFunctions, string>(KeyFunctions.ForcedRemove, "Снятие под принуждением"),
            new KeyValuePair<KeyFunctions, string>(KeyFunctions.RapidResponseTeamComing, "Прибытие ГБР")
        };

        private readonly Window _owner;
        private MITANO432PEBefore126Presenter _presenter;

        public Config432PERs485View(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(MITANO432PEBefore126Presenter presenter, DeviceMITANO432PEBefore126ViewModel model)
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

        public Key ShowReadKeyFromReaderDialog(int keyIndex)
        {
            object result;
            if (!ProgressDialogWindow.Execute(_owner, "Считывание ключа", _presenter.ReadKeyWorkerMethod, keyIndex, out result))
                return null;
            return result as Key;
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

        public bool QueryCanDeleteKey(int index)
        {
            return MessageBox.Show(_owner, "Удалить ключ №" + (index + 1) + "?", "Удаление ключа",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public byte[] EditKeyId(byte[] id)
        {
            var model = new KeyIdViewModel(id);
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            for (int i = 0; i < 8; i++)
            {
                var box = new TextBox { Width = 30, Margin = new Thickness(2) };
                box.SetBinding(TextBox.TextProperty, new Binding("V" + i) { ValidatesOnDataErrors = true });
                panel.Children.Add(box);
            }
            var window = new Window { Title = "Код ключа", Owner = _owner, SizeToContent = SizeToContent.WidthAndHeight, DataContext = model };
            model.SaveCommand = new Telmevio.Mitano.Configuration.ViewModel.RelayCommand(x => window.DialogResult = true, x => model.Error == null);
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(2), Command = model.SaveCommand };
            panel.Children.Add(ok);
            window.Content = panel;
            return window.ShowDialog() == true ? id : null;
        }

        public string QueryFileToExport(string defaultExtention, string filter)
        {
            var dialog = new SaveFileDialog { DefaultExt = defaultExtention, Filter = filter, InitialDirectory = PluginSettings.Instance.InitialDirectory };
            return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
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

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ExportArchiveToPdf();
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
