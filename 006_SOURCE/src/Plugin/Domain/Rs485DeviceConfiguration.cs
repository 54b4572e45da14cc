using Mitano.Enums.Devices;

namespace Telmevio.Mitano852U.Configuration.Domain
{
    /// <summary>
    /// Параметр интегрируемого устройства
    /// </summary>
    public class Rs485DeviceConfiguration
    {
        public const int MaxCount = 32;

        public Rs485DeviceConfiguration(byte addressRs485, bool isUsing, DevicesTypes type, ushort deviceNumber, bool isThisDevice = false)
        {
            AddressRs485 = addressRs485;
            IsUsing = isUsing;
            Type = type;
            DeviceNumber = deviceNumber;
            IsThisDevice = isThisDevice;
        }

        public byte AddressRs485 { get; set; }

        public bool IsUsing { get; set; }

        public DevicesTypes Type { get; set; }

        public ushort DeviceNumber { get; set; }

        public bool IsThisDevice { get; set; }
    }
}
