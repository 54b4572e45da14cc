using System.Windows.Controls;

namespace Telmevio.Mitano432Tm.Configuration.View
{
    /// <summary>
    /// Настройки выхода PGM (одна панель на оба выхода)
    /// </summary>
    public partial class PgmOutPanel : UserControl
    {
        public PgmOutPanel()
        {
            InitializeComponent();
        }
    }
}
