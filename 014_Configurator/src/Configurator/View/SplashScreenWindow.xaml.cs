using System.Windows;

namespace Telmevio.Mitano.Configuration.View
{
    /// <summary>
    /// Заставка на время запуска программы
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();
        }
    }
}
