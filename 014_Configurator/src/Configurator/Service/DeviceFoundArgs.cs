/*
 * Event payload that pairs a found device with the channel it answered on; the constructor rejects
 * null for either, and both properties are set only there.
 */
using System;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.Service
{
    public class DeviceFoundArgs : EventArgs
    {
        public DeviceFoundArgs(IChannel channel, DeviceInfo deviceInfo)
        {
            Channel = channel ?? throw new ArgumentNullException(nameof(channel));
            DeviceInfo = deviceInfo ?? throw new ArgumentNullException(nameof(deviceInfo));
        }

        public IChannel Channel { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }
    }
}
