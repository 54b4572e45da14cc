using System.Windows;

namespace Telmevio.Mitano432Tm.Configuration.View
{
    /// <summary>
    /// Ввод временного пароля прибора
    /// </summary>
    public partial class TempPasswordWindow : Window
    {
        public TempPasswordWindow()
        {
            InitializeComponent();
        }

        public uint Password { get; private set; }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            uint password;
            if (!uint.TryParse(tbPassword.Text, out password))
            {
                MessageBox.Show(this, "Пароль должен быть целым неотрицательным числом.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Password = password;
            DialogResult = true;
        }
    }
}
