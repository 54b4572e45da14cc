/*
 * Immutable option for one device type: its DevicesTypes value, display name, whether it can be
 * checked, and a description that defaults to null. All four values are fixed by the constructor.
 */
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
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
