using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Telmevio.MitanoKalancha.Configuration.ViewModel;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;
using static Telmevio.Mitano852U4.Configuration.DataAccess.GroupExtensions;

namespace Telmevio.MitanoKalancha.Configuration.View
{
    /// <summary>
    /// Страница настройки прибора Исток-Каланча
    /// </summary>
    public partial class MitanoKalanchaView : UserControl, IConfigRs485View
    {
        private const string ConfigFileFilter = "Файлы конфигурации (*.xml)|*.xml";

        public static KeyValuePair<byte, string>[] KeyFunctionOptions { get; } =
        {
            new KeyValuePair<byte, string>((byte)KeyFunctions.NotUsed, "Не используется"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.Arm, "Постановка"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.Disarm, "Снятие"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.ArmAndDisarm, "Постановка и снятие"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.DisarmUnderPressure, "Снятие под принуждением"),
            new KeyValuePair<byte, string>((byte)KeyFunctions.RapidResponseTeamComing, "Прибытие ГБР")
        };

        private readonly Window _owner;
        private IMitanoKalanchaPresenter _presenter;

        public MitanoKalanchaView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(IMitanoKalanchaPresenter presenter, DeviceMitanoKalanchaViewModel model)
        {
            _presenter = presenter;
            rsTypeColumn.ItemsSource = model.DeviceTypesOptions;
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
            tbFilterFrom.Text = from.HasValue ? from.Value.ToString() : "";
            tbFilterTo.Text = to.HasValue ? to.Value.ToString() : "";
        }

        public void Close()
        {
            DataContext = null;
        }

        public Key ShowReadKeyFromReaderDialog(int keyIndex)
        {
            object result;
            if (!ProgressDialogWindow.Execute(_owner, "Считывание ключа", _presenter.ReadKeyWorkerMethod, keyIndex, out result))
            {
                return null;
            }
            return result as Key;
        }

        public void ShowErrorForTab(string tabName, string error)
        {
            var tab = tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Name == tabName);
            if (tab != null)
            {
                tabs.SelectedItem = tab;
            }
            ShowError(error);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool QueryCloseAndLooseChanges()
        {
            return ShowQueryYesNo("Изменения не записаны в прибор и будут потеряны. Закрыть?", "Закрытие");
        }

        public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
        {
            return ProgressDialogWindow.Execute(_owner, title, workerMethod);
        }

        public bool QueryCanDeleteKey(int index)
        {
            return ShowQueryYesNo(string.Format("Удалить ключ №{0}?", index + 1), "Удаление ключа");
        }

        public bool QueryDeviceDisconnectedWhenSave()
        {
            return ShowQueryYesNo("После записи прибор перезапустится и связь с ним будет прервана. Продолжить?", "Запись");
        }

        public bool ShowQueryYesNo(string msg, string caption)
        {
            return MessageBox.Show(_owner, msg, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public byte[] EditKeyId(byte[] id)
        {
            var model = new KeyIdViewModel(id);
            var panel = new WrapPanel { Margin = new Thickness(4) };
            var window = new Window
            {
                Owner = _owner,
                Title = "Код ключа",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                DataContext = model,
                Content = panel
            };
            for (int i = 0; i < 8; i++)
            {
                var box = new TextBox { Width = 32, Margin = new Thickness(2) };
                box.SetBinding(TextBox.TextProperty, new Binding("V" + i) { ValidatesOnDataErrors = true, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                panel.Children.Add(box);
            }
            model.SaveCommand = new RelayCommand(x => window.DialogResult = true, x => !model.HasErrors);
            panel.Children.Add(new Button { Content = "Сохранить", Margin = new Thickness(2), Command = model.SaveCommand, IsDefault = true });
            return window.ShowDialog() == true ? model.Id : null;
        }

        public string QueryFileToExport(string defaultExtention, string filter)
        {
            var dialog = new SaveFileDialog { DefaultExt = defaultExtention, Filter = filter };
            return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
        }

        public void SaveAllToFile()
        {
            var fileName = QueryFileToExport(".xml", ConfigFileFilter);
            if (fileName != null)
            {
                _presenter.SaveToFile(fileName);
            }
        }

        public bool QuerySaveAllToFile()
        {
            return ShowQueryYesNo("Сохранить конфигурацию в файл?", "Сохранение");
        }

        public uint QueryTempPassword()
        {
            var box = new TextBox { Width = 120, Margin = new Thickness(2) };
            var ok = new Button { Content = "ОК", Margin = new Thickness(2), IsDefault = true };
            var panel = new StackPanel { Margin = new Thickness(4) };
            panel.Children.Add(new TextBlock { Text = "Временный пароль" });
            panel.Children.Add(box);
            panel.Children.Add(ok);
            var window = new Window
            {
                Owner = _owner,
                Title = "Временный пароль",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = panel
            };
            uint password = 0;
            ok.Click += (s, e) =>
            {
                if (uint.TryParse(box.Text, out password) && password < 0x80000000)
                    window.DialogResult = true;
                else
                    ShowError("Введите число от 1 до 2147483647.");
            };
            return window.ShowDialog() == true ? password : 0;
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tab = tabs.SelectedItem as TabItem;
            if (e.Source == tabs && tab != null && _presenter != null)
            {
                _presenter.SetCurrentPage(tab.Name);
            }
        }

        private void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            SaveAllToFile();
        }

        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { DefaultExt = ".xml", Filter = ConfigFileFilter };
            if (dialog.ShowDialog(_owner) == true)
            {
                _presenter.LoadFromFile(dialog.FileName);
            }
        }

        private void ReadArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ReadArchive();
        }

        private void ExportArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ExportArchiveToPdf();
        }

        private void TimeFilterEnabled_Click(object sender, RoutedEventArgs e)
        {
            _presenter.EnableTimeFilter(cbTimeFilter.IsChecked == true);
        }

        private void TimeFilter_Changed(object sender, RoutedEventArgs e)
        {
            _presenter.ChangeFilter(tbFilterFrom.Text, tbFilterTo.Text);
        }
    }
}
