using System.Windows;
using System.Windows.Controls;
using Telmevio.Mitano852Pe.Configuration.ViewModel;

namespace Telmevio.Mitano852Pe.Configuration.View
{
    /// <summary>
    /// Окно ИСТОК 852PE: параметры связи и текущее состояние
    /// </summary>
    public partial class Config852PeView : UserControl, IConfig852PeView
    {
        private readonly Window _owner;
        private Mitano852PePresenter _presenter;

        public Config852PeView(Window owner)
        {
            _owner = owner;
            InitializeComponent();
        }

        public void Bind(Mitano852PePresenter presenter, ConnectionPropertiesViewModel connectionProperties)
        {
            _presenter = presenter;
            spConnection.DataContext = connectionProperties;
        }

        public void SetCurrentState(CurrentStateViewModel currentState)
        {
            spState.DataContext = currentState;
        }

        public void ShowError(string message)
        {
            MessageBox.Show(_owner, message, "ИСТОК 852PE", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void Close()
        {
            spConnection.DataContext = null;
            spState.DataContext = null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _presenter.SaveConnectionProperties();
        }
    }
}
