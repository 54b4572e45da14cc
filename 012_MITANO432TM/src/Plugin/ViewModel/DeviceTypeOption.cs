using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano432Tm.Configuration.DataAccess;
using Telmevio.Mitano432Tm.Configuration.Domain;

namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    public class DeviceTypeOption
    {
        public DeviceTypeOption(DevicesTypes type, string name, bool canCheck, string description = null)
        {
            Type = type;
            Name = name;
            CanCheck = canCheck;
            Description = description;
        }

        public DevicesTypes Type { get; }

        public string Name { get; }

        public bool CanCheck { get; }

        public string Description { get; }
    }
}
