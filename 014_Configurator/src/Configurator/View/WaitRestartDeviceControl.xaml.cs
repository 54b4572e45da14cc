using System.Windows.Controls;

namespace Telmevio.Mitano.Configuration.View
{
    /// <summary>
    /// Показывается, пока устройство перезагружается после обновления прошивки
    /// </summary>
    public partial class WaitRestartDeviceControl : UserControl
    {
        public WaitRestartDeviceControl()
        {
            InitializeComponent();
        }
    }
}
