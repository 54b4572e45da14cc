/*
 * Holds a snapshot of the bridge's live state: battery, power, door, temperature, clock, LoRa
 * status and channel, and the LoRa nodes currently seen. LoraNode is immutable once built, while
 * CurrentState itself is filled in property by property.
 */
using System;
using System.Collections.Generic;

namespace Telmevio.SkzLoraBridge.Configuration.Domain
{
    public class LoraNode
    {
        public uint Id { get; }
        public int LasPacketNum { get; }
        public int Rssi { get; }
        public int ReceivedMessagesCount { get; }
        public DateTime LastMessageTime { get; }

        public LoraNode(uint id, int lasPacketNum, int rssi, int receivedMessagesCount, DateTime lastMessageTime)
        {
            Id = id;
            LasPacketNum = lasPacketNum;
            Rssi = rssi;
            ReceivedMessagesCount = receivedMessagesCount;
            LastMessageTime = lastMessageTime;
        }
    }

    public class CurrentState
    {
        public CurrentState()
        {
            // The list is created once here and has no setter, so callers refresh it by changing
            // its contents, not by replacing it.
            VisibleNodes = new List<LoraNode>();
        }

        public ushort BatteryLvl { get; set; }

        public bool IsBatteryCharging { get; set; }

        public bool IsPowerEnable { get; set; }

        public ushort IsDoorOpened { get; set; }

        public double Temperature { get; set; }

        public DateTime CurrentDateTime { get; set; }

        public ushort CurrentLoraStatus { get; set; }

        public ushort PrevLoraStatus { get; set; }

        public ushort FindedInBroadcastDevices { get; set; }

        public ushort WorkingLoraChannelNum { get; set; }

        public List<LoraNode> VisibleNodes { get; }
    }
}
