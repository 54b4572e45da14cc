using System.Windows.Controls;

namespace Telmevio.MitanoKalancha.Configuration.View
{
    /// <summary>
    /// Настройки выхода PGM (DataContext - PgmOutViewModel)
    /// </summary>
    public partial class PgmOutPanel : UserControl
    {
        public PgmOutPanel()
        {
            InitializeComponent();
        }
    }
}
