namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    /// <summary>
    /// Умения события
    /// </summary>
    public interface IEventCapabilities
    {

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Zone1Enabled { get; }
        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Zone2Enabled { get; }
        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Zone3Enabled { get; }
        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Zone4Enabled { get; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool TamperOpenedEnabled { get; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Power220FailedEnabled { get; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool BatteryDischargedEnabled { get; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool RrtArrivalEnabled { get; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool ForcedDisarmEnabled { get; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool ArmedEnabled { get; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool DisarmedEnabled { get; }
        
        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Razdel1Enabled { get; set; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Razdel2Enabled { get; set; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Razdel3Enabled { get; set; }

        /// <summary>
        /// Флаг разрешения настройки отправок данных по этому событию
        /// </summary>
        bool Razdel4Enabled { get; set; }
    }
}
