/*
 * Adds IsGuard to SensorType, true only for GuardZone, GuardPerimeter, GuardVolume and
 * GuardEntranceArea, false otherwise.
 */
namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public static class SensorExtensions
    {
        public static bool IsGuard(this SensorType sensorType)
        {
            return sensorType == SensorType.GuardZone ||
                   sensorType == SensorType.GuardPerimeter ||
                   sensorType == SensorType.GuardVolume ||
                   sensorType == SensorType.GuardEntranceArea;
        }
    }
}
