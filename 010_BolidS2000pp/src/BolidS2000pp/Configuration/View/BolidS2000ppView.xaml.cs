using System.Windows;
using System.Windows.Controls;
using Telmevio.BolidS2000pp.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.View
{
    /// <summary>
    /// Окно конфигурации С2000-ПП
    /// </summary>
    public partial class BolidS2000ppView : UserControl, IConfigBolidS2000ppRs485View
    {
        private readonly Window _owner;
        private BolidS2000PpPresenter _presenter;

        public BolidS2000ppView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(BolidS2000PpPresenter presenter, DeviceBolidS2000ppViewModel viewModel)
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
            return MessageBox.Show(_owner, "Изменения не записаны в устройство. Закрыть без сохранения?", "С2000-ПП",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "С2000-ПП", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source == tabs && tabs.SelectedItem is TabItem tab && _presenter != null)
                _presenter.SetCurrentPage(tab.Name);
        }

        private void ClearArchive_Click(object sender, RoutedEventArgs e)
        {
            _presenter.ClearArchive();
        }

        private void TimeFilter_Changed(object sender, RoutedEventArgs e)
        {
            _presenter.ChangeFilter(tbFilterFrom.Text, tbFilterTo.Text);
            _presenter.EnableTimeFilter(cbTimeFilter.IsChecked == true);
        }
    }
}
