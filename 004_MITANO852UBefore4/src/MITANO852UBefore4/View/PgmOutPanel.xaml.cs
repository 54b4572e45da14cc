using System.Windows.Controls;

namespace Telmevio.Mitano852U4.Configuration.View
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
