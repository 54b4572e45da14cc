namespace Telmevio.Kip.Configuration.ViewModel
{
    /// <summary>
    /// Включение/отключение функциональности событий прибора
    /// </summary>
    public class EventCapabilities
        : IEventCapabilities
    {
        /// <summary>
        /// Включены зона 1
        /// </summary>
        public bool Zone1Enabled { get; set; }

        /// <summary>
        /// Включены зона 2
        /// </summary>
        public bool Zone2Enabled { get; set; }

        /// <summary>
        /// Включены зона 3
        /// </summary>
        public bool Zone3Enabled { get; set; }

        /// <summary>
        /// Включены зона 4
        /// </summary>
        public bool Zone4Enabled { get; set; }

        /// <summary>
        /// Включены зона 5
        /// </summary>
        public bool Zone5Enabled { get; set; }

        /// <summary>
        /// Включены зона 6
        /// </summary>
        public bool Zone6Enabled { get; set; }

        /// <summary>
        /// Включены зона 7
        /// </summary>
        public bool Zone7Enabled { get; set; }

        /// <summary>
        /// Включены зона 8
        /// </summary>
        public bool Zone8Enabled { get; set; }

        /// <summary>
        /// Включена разгерметизация
        /// </summary>
        public bool TamperOpenedEnabled { get; set; }

        /// <summary>
        /// Включен сигнал об отключении сети
        /// </summary>
        public bool Power220FailedEnabled { get; set; }

        /// <summary>
        /// Включена разрядка батареи
        /// </summary>
        public bool BatteryDischargedEnabled { get; set; }

        /// <summary>
        /// Включено прибытие в РРГ
        /// </summary>
        public bool RrtArrivalEnabled { get; set; }

        /// <summary>
        /// Включено снятие
        /// </summary>
        public bool ForcedDisarmEnabled { get; set; }

        /// <summary>
        /// Включен сигнал о постановке на охрану
        /// </summary>
        public bool ArmedEnabled { get; set; }

        /// <summary>
        /// Включен сигнал о снятии с охраны
        /// </summary>
        public bool DisarmedEnabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 1
        /// </summary>
        public bool Razdel1Enabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 2
        /// </summary>
        public bool Razdel2Enabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 3
        /// </summary>
        public bool Razdel3Enabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 4
        /// </summary>
        public bool Razdel4Enabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 5
        /// </summary>
        public bool Razdel5Enabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 6
        /// </summary>
        public bool Razdel6Enabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 7
        /// </summary>
        public bool Razdel7Enabled { get; set; }

        /// <summary>
        /// Включено действие в разделе 8
        /// </summary>
        public bool Razdel8Enabled { get; set; }
    }
}
