using System.Windows;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano850Rs.Configuration.ViewModel;

namespace Telmevio.Mitano850Rs.Configuration.View
{
    /// <summary>
    /// Правка кода ключа TM (по байтам, старший слева)
    /// </summary>
    public partial class KeyIdWindow : Window
    {
        public KeyIdWindow(Window owner, byte[] id)
        {
            InitializeComponent();
            Owner = owner;
            var viewModel = new KeyIdViewModel(id);
            viewModel.SaveCommand = new RelayCommand(arg => DialogResult = true, arg => !viewModel.HasErrors);
            DataContext = viewModel;
        }

        /// <summary>
        /// Показать окно; код ключа или null, если правка отменена
        /// </summary>
        public static byte[] Edit(Window owner, byte[] id)
        {
            var window = new KeyIdWindow(owner, id);
            return window.ShowDialog() == true ? ((KeyIdViewModel)window.DataContext).Id : null;
        }
    }
}
