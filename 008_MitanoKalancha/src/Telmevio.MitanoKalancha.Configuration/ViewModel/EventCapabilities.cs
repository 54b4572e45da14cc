/*
 * A plain settable implementation of IEventCapabilities with one flag per event kind: eight zone
 * flags, eight Razdel flags, and seven for tamper opening, 220 power failure, battery discharge,
 * RrtArrival, forced disarm, arming and disarming. The flags default to false and carry no logic,
 * so whatever code fills an instance decides which events count as enabled.
 */
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class EventCapabilities : IEventCapabilities
    {
        public bool Zone1Enabled { get; set; }
        public bool Zone2Enabled { get; set; }
        public bool Zone3Enabled { get; set; }
        public bool Zone4Enabled { get; set; }
        public bool Zone5Enabled { get; set; }
        public bool Zone6Enabled { get; set; }
        public bool Zone7Enabled { get; set; }
        public bool Zone8Enabled { get; set; }
        public bool TamperOpenedEnabled { get; set; }
        public bool Power220FailedEnabled { get; set; }
        public bool BatteryDischargedEnabled { get; set; }
        public bool RrtArrivalEnabled { get; set; }
        public bool ForcedDisarmEnabled { get; set; }
        public bool ArmedEnabled { get; set; }
        public bool DisarmedEnabled { get; set; }
        public bool Razdel1Enabled { get; set; }
        public bool Razdel2Enabled { get; set; }
        public bool Razdel3Enabled { get; set; }
        public bool Razdel4Enabled { get; set; }
        public bool Razdel5Enabled { get; set; }
        public bool Razdel6Enabled { get; set; }
        public bool Razdel7Enabled { get; set; }
        public bool Razdel8Enabled { get; set; }
    }
}
