/*
 * Read-only flags for zones 1 to 8 and for individual event kinds, plus eight section flags.
 */
namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public interface IEventCapabilities
    {
        bool Zone1Enabled { get; }
        bool Zone2Enabled { get; }
        bool Zone3Enabled { get; }
        bool Zone4Enabled { get; }
        bool Zone5Enabled { get; }
        bool Zone6Enabled { get; }
        bool Zone7Enabled { get; }
        bool Zone8Enabled { get; }
        bool TamperOpenedEnabled { get; }
        bool Power220FailedEnabled { get; }
        bool BatteryDischargedEnabled { get; }
        bool RrtArrivalEnabled { get; }
        bool ForcedDisarmEnabled { get; }
        bool ArmedEnabled { get; }
        bool DisarmedEnabled { get; }
        /// <summary>
        /// Unlike the zone and event flags above, the eight section flags also have setters.
        /// </summary>
        bool Razdel1Enabled { get; set; }
        bool Razdel2Enabled { get; set; }
        bool Razdel3Enabled { get; set; }
        bool Razdel4Enabled { get; set; }
        bool Razdel5Enabled { get; set; }
        bool Razdel6Enabled { get; set; }
        bool Razdel7Enabled { get; set; }
        bool Razdel8Enabled { get; set; }
    }
}
