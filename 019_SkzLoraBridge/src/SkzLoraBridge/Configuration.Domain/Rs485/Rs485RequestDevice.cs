/*
 * Describes one device polled over RS485: address, device id, poll interval, answer timeout and a
 * list of register ranges. Both constructors ensure the list has at least five entries, padding
 * with placeholder ranges (start 0, count 0, command 3). ParseFromReader reads a fixed 40-byte
 * record: 2 address, 4 id, 2 interval, 2 timeout, then five 6-byte ranges.
 */
namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Telmevio.Mitano.Configuration;

    public class Rs485RequestDevice
    {
        public const int MaxRegistersRangesCount = 5;

        public Rs485RequestDevice()
        {
            // The placeholders fill all five slots, so that indexing slots 0–4 works before any
            // real data is set.
            this.RequestRegisters = new List<RegistersRange>(
                Enumerable.Range(0, MaxRegistersRangesCount)
                    .Select(x => new RegistersRange(0, 0, 3)));
        }

        public Rs485RequestDevice(
            ushort rsAddress,
            uint deviceId,
            ushort requestIntervalSeconds,
            ushort requestAnswerTimeoutSeconds,
            List<RegistersRange> requestRegisters = null)
        {
            this.RsAddress = rsAddress;
            this.DeviceId = deviceId;
            this.RequestIntervalSeconds = requestIntervalSeconds;
            this.RequestAnswerTimeoutSeconds = requestAnswerTimeoutSeconds;

            // A passed list is kept as the same object and padded in place, so the caller's list
            // gains the placeholder entries too. Lists longer than five are kept unchanged.
            this.RequestRegisters = requestRegisters ?? new List<RegistersRange>(MaxRegistersRangesCount);
            if (this.RequestRegisters.Count < MaxRegistersRangesCount)
            {
                this.RequestRegisters.AddRange(
                    Enumerable.Range(0, MaxRegistersRangesCount - this.RequestRegisters.Count)
                        .Select(x => new RegistersRange(0, 0, 3)));
            }
        }

        public ushort RsAddress { get; set; }

        public uint DeviceId { get; set; }

        public ushort RequestIntervalSeconds { get; set; }

        public ushort RequestAnswerTimeoutSeconds { get; set; }

        public List<RegistersRange> RequestRegisters { get; set; }

        public static Rs485RequestDevice ParseFromReader(BinaryReader r)
        {
            // The parameterless constructor guarantees RequestRegisters exists before it is
            // cleared below.
            var d = new Rs485RequestDevice {
                RsAddress = BitUtils.ToHostOrder(r.ReadUInt16())
            };
            // An address outside 1–254 returns null after reading only two bytes of the record.
            if (d.RsAddress < 1 || d.RsAddress > 254)
            {
                return null;
            }

            d.DeviceId = BitUtils.ToHostOrder(r.ReadUInt32());
            d.RequestIntervalSeconds = BitUtils.ToHostOrder(r.ReadUInt16());
            d.RequestAnswerTimeoutSeconds = BitUtils.ToHostOrder(r.ReadUInt16());

            d.RequestRegisters.Clear();
            for (int i = 0; i < MaxRegistersRangesCount; ++i)
            {
                ushort startReg = BitUtils.ToHostOrder(r.ReadUInt16());
                ushort cnt = BitUtils.ToHostOrder(r.ReadUInt16());
                // A count above 122 becomes 0; for example, 200 is stored as 0.
                if (cnt > 122)
                {
                    cnt = 0;
                }

                ushort cmd = BitUtils.ToHostOrder(r.ReadUInt16());
                // A command outside 1–4 falls back to 3; for example, 6 becomes 3.
                if (cmd < 1 || cmd > 4)
                {
                    cmd = 3;
                }

                d.RequestRegisters.Add(new RegistersRange(startReg, cnt, cmd));
            }

            return d;
        }
    }
}
