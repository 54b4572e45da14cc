namespace Telmevio.Mitano852U.Configuration.Domain
{
    public enum SensorType : byte
    {
        GuardTs = 1,
        FirePs = 2,
        Fire = FirePs,
        Guard = 3,
        Perimeter = 4,
        Volume = 5,
        Entry = 6,
        FirePcn = 7
    }

    public enum RazdelType : int
    {
        First = 1,
        RazdelName2 = 2,
        RazdelName3 = 3,
        RazdelName4 = 4,
        RazdelName5 = 5,
        RazdelName6 = 6,
        RazdelName7 = 7,
        RazdelName8 = 8,
        RazdelCommon = 17
    }

    public enum SensorState
    {
        /// <summary> Шлейф взят под охрану </summary>
        Sleep = 0,
        NoGuard = 1
    }

    public static class SensorExtensions
    {
        public static bool IsGuard(this SensorType sensorType)
        {
            return sensorType == SensorType.Guard ||
                   sensorType == SensorType.Perimeter ||
                   sensorType == SensorType.Volume ||
                   sensorType == SensorType.Entry;
        }
    }

    public class SensorConfiguration
    {
        public const int Count = 8;
        private ushort _value;

        public SensorConfiguration()
        {
            Type = SensorType.GuardTs;
            Razdel = RazdelType.RazdelCommon;
            State = SensorState.NoGuard;
        }

        public bool IsIndicationEnable { get; set; }

        public bool IsBlockEnable { get; set; }

        public bool IsMonitored { get; set; }

        /// <summary> Значение АЦП; старший бит - шлейф взят под охрану </summary>
        public ushort Value
        {
            get { return _value; }
            set
            {
                _value = value;
                if (_value >= 32768)
                {
                    State = SensorState.Sleep;
                    _value -= 32768;
                    return;
                }

                State = SensorState.NoGuard;
            }
        }

        public SensorState State { get; private set; }

        public SensorType Type { get; set; }

        public RazdelType Razdel { get; set; }

        public bool Monitor24Hours { get; set; }

        public bool BuzzerDisabled { get; set; }

        public bool ControlOutputLamp1 { get; set; }

        public bool ControlOutputLamp2 { get; set; }

        public bool ControlOutputSiren { get; set; }

        public bool FastArming { get; set; }

        public byte DelaySiren { get; set; }

        public byte DelayArming { get; set; }

        public byte DelayDisarming { get; set; }

        public bool MonitorLoopRecovery { get; set; }

        public byte DelayRecoveryControl { get; set; }
    }
}
