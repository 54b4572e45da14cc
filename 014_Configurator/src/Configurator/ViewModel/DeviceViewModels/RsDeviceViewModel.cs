/*
 * Represents an RS-485 device in the tree and adds nothing to the shared device behaviour.
 */
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class RsDeviceViewModel : DeviceViewModel
    {
        public RsDeviceViewModel(Rs485DeviceInfo deviceInfo, TreeViewItemViewModel parent) : base(deviceInfo, parent)
        {
        }
    }
}
