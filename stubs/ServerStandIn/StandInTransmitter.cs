// Stand-in for the remote configuration server: the transmitters and the devices behind them that it lists to the client.
using System;
using System.Collections.Generic;
using Mitano.Enums.Devices;

namespace ServerStandIn
{
    /// <summary>
    /// Передатчик (объектовый прибор на связи с сервером) и устройства RS-485 за ним
    /// </summary>
    public sealed class StandInTransmitter
    {
        public StandInTransmitter(uint id, DevicesTypes type, Version version, string description, params StandInDevice[] devices)
        {
            Id = id;
            Type = type;
            Version = version;
            Description = description;
            Devices = new List<StandInDevice>(devices);
        }

        public uint Id { get; }

        public DevicesTypes Type { get; }

        public Version Version { get; }

        public string Description { get; }

        public List<StandInDevice> Devices { get; }

        /// <summary>
        /// Сервер сам читает или пишет конфигурацию передатчика: запросы без принуждения (не Forced) отклоняются
        /// </summary>
        public bool Busy { get; set; }
    }

    public sealed class StandInDevice
    {
        public StandInDevice(byte address, DevicesTypes type, Version version, uint number, string description, int sectionsCount = 0)
        {
            Address = address;
            Type = type;
            Version = version;
            Number = number;
            Description = description;
            Armed = new bool[sectionsCount];
        }

        public byte Address { get; }

        public DevicesTypes Type { get; }

        public Version Version { get; }

        public uint Number { get; }

        public string Description { get; }

        /// <summary>Разделы прибора охраны (номера с 1): поставлен ли раздел на охрану</summary>
        public bool[] Armed { get; }
    }
}
