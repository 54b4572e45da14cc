namespace Telmevio.Mitano852U.Configuration.Domain
{
    /// <summary>
    /// Настройки телеметрии (с версии ПО 5.20)
    /// </summary>
    public class TelemetryConfiguration
    {
        /// <summary> Битовая маска включенных датчиков температуры </summary>
        public ushort SensorsMask { get; set; }

        /// <summary> Период отправки, мин </summary>
        public ushort SendPeriodMinutes { get; set; }
    }
}
