/*
 * Reads and writes the device's settings and live readings over the Modbus channel passed to the
 * constructor, which is the only state the class keeps. Reads fetch several register blocks, join
 * them, turn the words into bytes and parse those bytes in a single forward pass, so the block
 * order must match the field order. Writes send single registers or words built with a
 * BinaryWriter. Archive records use a separate request through WriteReadOtherProtocol, and the
 * whole device can also be saved to or loaded from XML.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SKZV110.Configuration.Domain;
using ArchiveItem = Telmevio.SKZV2.Configuration.Domain.ArchiveItem;
using ArchiveReader = Telmevio.SKZV2.Configuration.DataAccess.ArchiveReader;

namespace Telmevio.SKZV110.Configuration.DataAccess
{
    public class SKZRs485Persister : ISKZRs485Persister
    {
        readonly IModbusChannel _channel;
        public SKZRs485Persister(IModbusChannel channel)
        {
            if (channel == null)
                throw new ArgumentNullException("channel");
            _channel = channel;
        }

        public IModbusChannel Channel{get { return _channel; }}

        /// <summary>
        /// Calls action once per bit, least significant first. For 0x05 it gets (0,true),
        /// (1,false), (2,true), and false for bits 3 to 7.
        /// </summary>
        static void ForEachBit(byte bits, Action<int, bool> action)
        {
            var shifter = 1;
            for (var i = 0; i < 8; i++)
            {
                action((int) i, (bits & shifter) > 0);
                shifter <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: bit i is set when getBit(i) is true, so returning true only for 0
        /// and 2 gives 0x05.
        /// </summary>
        static byte GetBits(Func<int, bool> getBit)
        {
            byte result = 0;
            for (var i = 0; i < 8; i++)
            {
                result = (byte) (result | ((getBit(i) ? 1 : 0) << i));
            }
            return result;
        }
        
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState state)
        {
            // Blocks read are 2–5 (4 words), 24–49 (26), 96 (1) and 166–200 (35), 66 words in all,
            // parsed below in this same order.
            var words = _channel.Read(address, 2, 4).ToList();
            words.AddRange(_channel.Read(address, 24, 26));
            words.AddRange(_channel.Read(address, 96, 1));
            words.AddRange(_channel.Read(address, 166, 35));

            var data = words.ToArray().UShortsToBytes();

            var info = new GeneralInfo();
            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                info.Id = reader.ReadUInt16Rev();
                // Registers 3 and 4 are read past without being stored. Register 4 is written
                // separately by WriteControlRegister.
                reader.ReadUInt16Rev();
                reader.ReadUInt16Rev();
                info.ServerPort = reader.ReadUInt16Rev();
                info.Shunt = reader.ReadUInt16Rev();
                info.SimApn = reader.ReadAsciiString(50);
                info.ElcounterImpulsesOnKwh = reader.ReadUInt16Rev();
                info.ElcounterStartKwh = reader.ReadUInt16Rev();
                // The value spans registers 166 and 167 with the high word first, so words 1 and 2
                // give 65538.
                info.ElcounterStartKwh <<= 16;
                info.ElcounterStartKwh |= reader.ReadUInt16Rev();
                info.TimeCounterPotentialMin = reader.ReadUInt16Rev();
                // Login and password take 15 registers each (169–183 and 184–198), which leaves
                // 199 and 200 for the two wait times.
                info.SimLogin = reader.ReadAsciiString(30);
                info.SimPassword = reader.ReadAsciiString(30);
                info.MaxClientMsgWaitTimeSec = reader.ReadUInt16Rev();
                info.MaxClientConnectWaitTimeMin = reader.ReadUInt16Rev();
            }
            state = ReadCurrentState(address);
            return info;

        }

        /// <summary>
        /// Field order here must match the block order in ReadCurrentState, because the reader only
        /// moves forward.
        /// </summary>
        static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            var state = new CurrentState();
            var tmpResult = reader.ReadUInt16Rev();

            // 99 marks an unknown level and becomes null. Otherwise only the low byte is kept, so
            // 0x0112 gives 18.
            if (tmpResult == GsmUtil.NotKnownOrNotDetectableValue) 
                state.GsmLvl = null;
            else 
                state.GsmLvl = (ushort) ((byte) tmpResult);

            state.SummPotentialVal = reader.ReadUInt16Rev();
            state.SkzVoltage = reader.ReadUInt16Rev();
            state.SkzAmperage = reader.ReadUInt16Rev();
            state.Temperature = reader.ReadInt16Rev();
            state.IsDoorOpened = reader.ReadUInt16Rev();
            state.GsmStatus = reader.ReadUInt16Rev();
            // These three ASCII fields take 20, 16 and 16 bytes, which is 10, 8 and 8 registers.
            state.SimCcid = reader.ReadAsciiString(20);
            state.OperatorName = reader.ReadAsciiString(16);
            state.DeviceIpAddress = reader.ReadAsciiString(16);

            // Any non-zero word means a client is connected.
            state.ClientConnected = reader.ReadUInt16Rev() > 0;
            state.ClientIpAddress = reader.ReadAsciiString(16);

            state.SecsFromLastGsmRequest = reader.ReadUInt16Rev();
            
            
            // Each counter is two words, high word first, divided by 10, so a raw 12345 gives
            // 1234.5.
            uint counter = reader.ReadUInt16Rev();
            counter <<= 16;
            counter |= reader.ReadUInt16Rev();
            state.ElectricCounterInKwh = (counter / 10.0);


            counter = reader.ReadUInt16Rev();
            counter <<= 16;
            counter |= reader.ReadUInt16Rev();
            state.OperatingTimeCounter220V = (counter / 10.0);


            counter = reader.ReadUInt16Rev();
            counter <<= 16;
            counter |= reader.ReadUInt16Rev();
            state.OperatingTimeCounterPotential = (counter / 10.0);

            return state;
        }


        public CurrentState ReadCurrentState(byte address)
        {
            // Input registers 2–6, 11, 13 and 16–51 supply the fields up to
            // SecsFromLastGsmRequest. Registers 93–94 and 98–101, fetched with Read, hold the
            // three two-word counters.
            var words = _channel.ReadInputRegisters(address, 2, 5).ToList();
            words.AddRange(_channel.ReadInputRegisters(address, 11, 1));
            words.AddRange(_channel.ReadInputRegisters(address, 13, 1));
            words.AddRange(_channel.ReadInputRegisters(address, 16, 36));
            words.AddRange(_channel.Read(address, 93, 2));
            words.AddRange(_channel.Read(address, 98, 4));
            var data = words.ToArray().UShortsToBytes();
            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                return ReadCurrentStateFromReader(reader);                
            }
        }

        /// <summary>
        /// Записи архива: запрос 0x28 с номером первой записи и их числом, в ответе записи по 28 байт (как у СКЗ V2)
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex)
        {
            // Holds only the records ArchiveReader produces. Null results are dropped, so the list
            // can be shorter than recordsCount.
            var result = new List<ArchiveItem>();
            // Request layout: four fixed leading bytes, then the start record as four bytes after
            // NetworkToHostOrder, then the count as one byte.
            var request = new List<byte>(new byte[] { 0x28, 0x00, 0x08, 0x20 });
            request.AddRange(BitConverter.GetBytes(startRecord.NetworkToHostOrder()));
            // Only the low byte of recordsCount is sent, so 300 goes out as 44.
            request.Add((byte)recordsCount);
            // The first four bytes of the reply are skipped before records are parsed.
            var data = _channel.WriteReadOtherProtocol(address, request.ToArray(), 1000).Skip(4).ToArray();
            for (var i = 0; i < recordsCount; i++)
            {
                // Record i is passed ArchiveItem.ValuesCount and i times that value. recordIndex
                // and startRecord each advance by one per record, so the third record gets
                // recordIndex+2.
                var item = ArchiveReader.Read(data, i * ArchiveItem.ValuesCount, ArchiveItem.ValuesCount, recordIndex++, startRecord++);
                if (item != null)
                    result.Add(item);
            }
            return result;
        }

        public uint ReadArchiveRecordsCount(byte address)
        {
            // Input registers 16 and 17 are turned into bytes, read as one UInt32 and passed
            // through NetworkToHostOrder.
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 16, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        public uint ReadArchiveLastWrited(byte address)
        {
            // Works like ReadArchiveRecordsCount, but reads input registers 18 and 19.
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 18, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        public void WriteElcounterStartKwh(DeviceSKZ device)
        {
            // Splits the value high word first into registers 166 and 167, the layout
            // ReadGeneralInfo reads back, so 65538 becomes {1, 2}.
            var words = new[] {(ushort) (device.GeneralInfo.ElcounterStartKwh >> 16),
                                (ushort) device.GeneralInfo.ElcounterStartKwh};
            _channel.Write(device.DeviceInfo.Address, 166, words);
        }

        /// <summary>
        /// Синхронизирует время на устройстве с текущим локальным временем компьютера.
        /// В данный момент устанавливается время текущее плюс одна секунда, т.к.
        /// расчитано на примерно такое время задержки при записи регистров.
        /// </summary>
        /// <remarks>
        /// Сохраняем текущее время вместе с секундами. На момент вызова метода
        /// может измениться значение минуты у устанавливаемого времени, 
        /// в результате время на устройстве может оказаться на минуту меньше 
        /// из-за дальнейших вычислений. Если же сохранили еще и секунды, то
        /// то устанавливаемое время окажется в норме, правда на несколько (3-4) секунд может запаздывать.
        /// </remarks>
        public void WriteCurrentDateTime(DeviceSKZ device)
        {           
            var dateTime = DateTime.Now.AddSeconds(1);
            ushort[] words;

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // Seven words go to registers 84 to 90 in this order. Each passes through
                // HostToNetworkOrder before BytesToUShorts.
                writer.Write(((ushort) dateTime.Hour).HostToNetworkOrder());
                writer.Write(((ushort) dateTime.Minute).HostToNetworkOrder());
                writer.Write(((ushort)dateTime.Second).HostToNetworkOrder());
                // DayOfWeek counts Sunday as 0, so the device receives Sunday as 1 and Saturday as
                // 7.
                writer.Write(((ushort)((dateTime.DayOfWeek + 1))).HostToNetworkOrder());
                writer.Write(((ushort)dateTime.Day).HostToNetworkOrder());
                writer.Write(((ushort)dateTime.Month).HostToNetworkOrder());
                // The year is sent as its offset from 2000.
                writer.Write(((ushort)(dateTime.Year - 2000)).HostToNetworkOrder());

                words = stream.ToArray().BytesToUShorts();
            }

            _channel.Write(device.DeviceInfo.Address, 84, words);
        }
        

        public void WriteControlRegister(DeviceSKZ device)
        {
            // Writes only register 4, which ReadGeneralInfo skips.
            _channel.Write(device.DeviceInfo.Address, 4,
                           new [] { device.GeneralInfo.ControlRegister });
        }

        public void WriteServiceModeRegisters(DeviceSKZ device)
        {
            // Sends one word to register 104, passed through HostToNetworkOrder, using
            // WriteMultipleRegisters.
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 104, new[] { device.GeneralInfo.ServiceModeEnable.HostToNetworkOrder() });
        }

        public void WriteGeneralInfo(DeviceSKZ device)
        {
            // Each block below is a separate channel call, so if one throws, the earlier ones have
            // already been written. Id in register 2 is never written.
            var info = device.GeneralInfo;
            _channel.WriteSingleRegister(device.DeviceInfo.Address, 5, info.ServerPort);
            _channel.WriteSingleRegister(device.DeviceInfo.Address, 24, info.Shunt);

            ushort[] words;
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
                {
                    writer.WriteAsciizString(info.SimApn, 50, System.Text.Encoding.ASCII);
                }
                // ToArray is called after the writer is disposed, which flushes it;
                // MemoryStream.ToArray still works on a closed stream.
                words = stream.ToArray().BytesToUShorts();
            }

            _channel.Write(device.DeviceInfo.Address, 25, words);

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
                {
                    // Login, password and the two wait times make 32 words for registers 169 to
                    // 200.
                    writer.WriteAsciizString(info.SimLogin, 30, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(info.SimPassword, 30, System.Text.Encoding.ASCII);
                    writer.Write(info.MaxClientMsgWaitTimeSec.HostToNetworkOrder());
                    writer.Write(info.MaxClientConnectWaitTimeMin.HostToNetworkOrder());
                }
                words = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(device.DeviceInfo.Address, 169, words);

            _channel.WriteSingleRegister(device.DeviceInfo.Address, 96, info.ElcounterImpulsesOnKwh);

            // Three words for registers 166 to 168: the start value high word first, then
            // TimeCounterPotentialMin.
            var words2 = new[] { (ushort)(info.ElcounterStartKwh >> 16), (ushort)info.ElcounterStartKwh, info.TimeCounterPotentialMin };
            _channel.Write(device.DeviceInfo.Address, 166, words2);
        }

        public void SaveToFile(DeviceSKZ device, string fileName)
        {
            // сохранение в файл
            using (var file = new System.IO.StreamWriter(fileName))
            {
                // Writes the whole DeviceSKZ as XML, and StreamWriter replaces any existing file
                // with that name.
                var xserializer = new XmlSerializer(typeof(DeviceSKZ));
                xserializer.Serialize(file, device);
            }
        }

        public DeviceSKZ LoadFromFile(string fileName)
        {
            using (var file = new System.IO.StreamReader(fileName))
            {
                var xserializer = new XmlSerializer(typeof(DeviceSKZ));
                // Reads back what SaveToFile wrote. XmlSerializer throws InvalidOperationException
                // if the file does not hold a matching document.
                return (DeviceSKZ)xserializer.Deserialize(file);
            }
        }
    }
}
