/*
 * RS485 master-mode configuration holding the devices to poll; a null list becomes an empty one.
 */
namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    using System.Collections.Generic;

    public class Rs485MasterConfig : Rs485Config
    {
        public const int MaxRequestDevicesCount = 20;

        public List<Rs485RequestDevice> RequestDevices { get; }

        public Rs485MasterConfig(List<Rs485RequestDevice> requestDevices) : base(Rs485Modes.Master)
        {
            this.RequestDevices = requestDevices ?? new List<Rs485RequestDevice>();
        }
    }
}
