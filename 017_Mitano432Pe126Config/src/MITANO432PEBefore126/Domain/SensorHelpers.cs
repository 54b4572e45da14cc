using SensorType = Telmevio.Mitano852U4.Configuration.Domain.SensorType;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    /// <summary>
    ///     Методы расширения для типов шлейфов.
    /// </summary>
    public static class SensorExtensions
    {
        /// <summary>
        ///     Возвращает значение, указывающее является ли тип шлейфа охранным или нет.
        /// </summary>
        /// <param name="sensorType">Тип шлейфа.</param>
        public static bool IsGuard(this SensorType sensorType)
        {
            return sensorType == SensorType.GuardZone
                   || sensorType == SensorType.GuardPerimeter
                   || sensorType == SensorType.GuardVolume
                   || sensorType == SensorType.GuardEntranceArea;
        }
    }
}
