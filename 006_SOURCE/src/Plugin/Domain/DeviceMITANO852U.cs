using System.Collections.Generic;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano852U.Configuration.Domain
{
    public class DeviceMITANO852U
    {
        public DeviceMITANO852U(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
            SensorConfigurations = new SensorConfiguration[SensorConfiguration.Count];
            for (int i = 0; i < SensorConfigurations.Length; i++) SensorConfigurations[i] = new SensorConfiguration();
            Rs485DeviceConfigurations = new List<Rs485DeviceConfiguration>();
            TelemetryConfiguration = new TelemetryConfiguration { SendPeriodMinutes = 1 };
        }

        public DeviceInfo DeviceInfo { get; }

        public SensorConfiguration[] SensorConfigurations { get; set; }

        public List<Rs485DeviceConfiguration> Rs485DeviceConfigurations { get; set; }

        public TelemetryConfiguration TelemetryConfiguration { get; set; }
    }
}
