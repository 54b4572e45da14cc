/*
 * Moves a device's configuration and live state between the program and the device over a Modbus
 * channel, and to and from XML files. The constructor sets two feature switches from the firmware
 * version. Every settings or state read and every settings write uses them to decide how many
 * registers to request and which blocks to parse. Register data is turned into byte buffers and
 * read in sequence with BinaryReader, so the order of fields must match the order of the requests.
 * Calibration and archive access use a raw frame exchange instead of register reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using Telmevio.MksovTMMeasure2.Configuration.Domain;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    /// <summary>
    /// Persister of device configuration: loads from the device and uploads it to the device.
    /// </summary>
    public class Persister : IPersister
    {
        readonly IModbusChannel _channel;
        /// <summary>
        /// Firmware version passed in by the caller; only the constructor uses it, to set
        /// ContainsInputVoltage and ContainsElcounter.
        /// </summary>
        readonly Version _swVersion;

        public Persister(IModbusChannel channel, Version swVersion)
        {
            _channel = channel ?? throw new ArgumentNullException("channel");

            _swVersion = swVersion;
            ContainsInputVoltage = _swVersion >= Version.Parse("2.3.0.0");
            ContainsElcounter = _swVersion >= Version.Parse("2.4.0.0");
        }

        public IModbusChannel Channel
        {
            get { return _channel; }
        }

        public bool ContainsInputVoltage { get; }

        public bool ContainsElcounter { get; }

        /// <summary>
        /// Read from the device general information, current states and configuration.
        /// </summary>
        /// <param name="state">Current state of the device.</param>
        /// <returns>Loaded configuration of the device.</returns>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState state)
        {
            //Read general settings, channel settings
            var query = ((IModbusChannelExtended)_channel).ReadExtend(address, 3, 4)            //settings
                                .ReadExtend(11000, 9);               //channel settings
            // The requested ranges come back one after another: registers 3-6 (four RS-485
            // values), 11000-11008 (three analog inputs with three values each) and, with
            // counters, 200-203 (two discrete inputs with two values each). The parsing below
            // follows this order.
            if (ContainsElcounter)
            {
                query = query.ReadExtend(200, 4);                     //discrete settings
            }
            // Gathers the requested ranges into one byte buffer; the reader below uses two bytes
            // for each register.
            byte[] buffer1 = query.ToArray();

            GeneralInfo settings = new GeneralInfo();

            using (var memStream = new MemoryStream(buffer1))
            using (var reader = new BinaryReader(memStream, Encoding.ASCII))
            {
                settings.Rs485Address = reader.ReadUInt16Rev();      // 03
                settings.Rs485BaudRate = reader.ReadUInt16Rev();     // 04
                settings.Rs485Parity = reader.ReadUInt16Rev();       // 05
                settings.Rs485StopBits = reader.ReadUInt16Rev();     // 06

                ReadAnalogSettings(settings.AnalogIn1, reader);
                ReadAnalogSettings(settings.AnalogIn2, reader);
                ReadAnalogSettings(settings.AnalogIn3, reader);

                if (ContainsElcounter)
                {
                    ReadDiscreteInputSettings(settings.Discrete1, reader);
                    ReadDiscreteInputSettings(settings.Discrete2, reader);
                }
            }

            // The state is read with its own requests after the settings are parsed; if it throws,
            // the exception propagates and no settings are returned.
            state = ReadCurrentState(address);

            return settings;
        }

        void ReadDiscreteInputSettings(DiscreteInChannelSettings settings, BinaryReader r)
        {
            settings.ChannelType = (DiscreteInChannelType) r.ReadUInt16Rev();
            settings.ImpulsesOnKwh = r.ReadUInt16Rev();
            // The start counter value is not in the device's settings block, so every read sets it
            // to 0.
            settings.StartCounterValueKwh = 0;
        }

        /// <summary>
        /// Reads four registers: a signed voltage divided by div, the raw DAC value, a calibration
        /// flag (any nonzero value means on) and a signed interpolated value that is always divided
        /// by 100. For example, a raw 1234 becomes 12.34.
        /// </summary>
        void ReadAnalogValues(AnalogInState state, BinaryReader r, float div = 100f)
        {
            state.Voltage = r.ReadInt16Rev() / div;
            state.DacValue = r.ReadUInt16Rev();
            state.IsCalibrationOn = r.ReadUInt16Rev() > 0;
            state.InterpolatedValue = r.ReadInt16Rev() / 100.0f;
        }

        /// <summary>
        /// Reads three registers for each analog input, in the same order that WriteAnalogSettings
        /// writes them.
        /// </summary>
        void ReadAnalogSettings(AnalogChannelSettings settings, BinaryReader r)
        {
            settings.UseInterpolation = r.ReadUInt16Rev() > 0;  //08
            settings.InterpolationMin = r.ReadUInt16Rev();                             //09
            settings.InterpolationMax = r.ReadUInt16Rev();                             //10
        }

        /// <summary>
        /// The output block is only two registers, both signed and divided by 100, so it is shorter
        /// than an input block.
        /// </summary>
        void ReadAnalogValues(AnalogOutState state, BinaryReader r)
        {
            state.Voltage = r.ReadInt16Rev() / 100.0f;
            state.MeasuredVoltage = r.ReadInt16Rev() / 100.0f;
        }

        /// <summary>
        /// Read current state of the device.
        /// </summary>
        /// <returns>Current state of the device.</returns>
        public CurrentState ReadCurrentState(byte address)
        {
            // The input register count follows the firmware switches: 3 inputs x 4 + 1 output x 2
            // = 14, plus 2 for power type and voltage = 16, plus 4 for two 32-bit counters = 20.
            // The six clock registers 153-158 are added after these, so the reader finds the clock
            // right after whichever optional blocks were requested.
            byte[] buffer = BitUtils.UShortsToBytes(_channel.ReadInputRegisters(address, 1, (ushort)(ContainsElcounter ? 20 : (ContainsInputVoltage ? 16 : 14)))
                                                            .Concat(_channel.Read(address, 153, 6)).ToList().ToArray());
            CurrentState current = new CurrentState();
            using (var memStream = new MemoryStream(buffer))
            using (var r = new BinaryReader(memStream, Encoding.ASCII))
            {
                ReadAnalogValues(current.AnalogIn1, r, 100);  // 01-04
                ReadAnalogValues(current.AnalogIn2, r, 100);  // 05-08
                ReadAnalogValues(current.AnalogIn3, r, 100);  // 09-12
                ReadAnalogValues(current.AnalogOut1, r);        // 13-16
                
                if (ContainsInputVoltage)
                {
                    // The raw value is cast directly, so 0, 1 and 2 become Unknown, External and
                    // Usb.
                    current.InputPowerType = (InputPowerType) r.ReadUInt16Rev();            //17
                    // An unsigned value in hundredths, rounded to one decimal: 1234 gives 12.34
                    // and then 12.3.
                    current.InputPowerVoltage = (float) Math.Round(r.ReadUInt16Rev() / 100f, 1);   //18
                }

                if (ContainsElcounter)
                {
                    // Each counter uses two registers, read together as one 32-bit float.
                    current.DiscreteIn1CounterKwh = r.ReadSingle(); //19-20
                    current.DiscreteIn2CounterKwh = r.ReadSingle(); //21-22
                }

                ushort hour = r.ReadUInt16Rev();                //153
                ushort minute = r.ReadUInt16Rev();                //154
                ushort second = r.ReadUInt16Rev();                //155
                ushort day = r.ReadUInt16Rev();                //156
                ushort month = r.ReadUInt16Rev();                //157
                ushort year = r.ReadUInt16Rev();                //158
                // A cleared clock reports day and month as zero; setting them to 1 lets an
                // all-zero clock become 2000-01-01 00:00:00 and keeps the constructor from
                // throwing.
                if (day == 0)
                    day = 1;
                if (month == 0)
                    month = 1;

                // MinValue stays if the constructor rejects the fields, for example hour 25 or day
                // 30 in month 2, because the catch discards the exception.
                current.CurrentDateTime = DateTime.MinValue;
                try
                {
                    // The year register holds the offset from 2000, which matches what
                    // WriteCurrentDateTime writes.
                    current.CurrentDateTime = new DateTime(year + 2000, month, day, hour, minute, second);
                }
                catch
                {
                }
            }

            // Discrete input and coil states come from separate requests for addresses 1 and 2;
            // index 0 and 1 of each reply belong to channels 1 and 2.
            bool[] discreteIn = _channel.ReadInputs(address, 1, 2);
            current.DiscreteIn1State = discreteIn[0];
            current.DiscreteIn2State = discreteIn[1];
            bool[] discreteOut = _channel.ReadCoils(address, 1, 2);
            current.DiscreteOut1State = discreteOut[0];
            current.DiscreteOut2State = discreteOut[1];

            return current;
        }

        /// <summary>
        /// Write device date & time registers with current computer's date and time.
        /// </summary>
        public void WriteCurrentDateTime(Device device)
        {
            ushort[] buffer;
            // add +1 second to compensate a connection delay
            DateTime now = DateTime.Now.AddSeconds(1);
            // The six fields are written in the order that ReadCurrentState reads registers
            // 153-158, with the year as an offset from 2000.
            using (var memStream = new MemoryStream())
            using (var w = new BinaryWriter(memStream, Encoding.ASCII))
            {
                w.WriteUInt16((ushort)now.Hour);
                w.WriteUInt16((ushort)now.Minute);
                w.WriteUInt16((ushort)now.Second);
                w.WriteUInt16((ushort)now.Day);
                w.WriteUInt16((ushort)now.Month);
                w.WriteUInt16((ushort)(now.Year - 2000));
                buffer = BitUtils.BytesToUShorts(memStream.ToArray());
            }
            // All six registers go out in one write starting at 153, so the device gets every
            // field of the time together.
            _channel.Write(device.DeviceInfo.Address, 153, buffer);
        }

        /// <summary>
        /// Send the channel calibration command to the device.
        /// </summary>
        public void CalibrateChannel(Device device, int channel, float voltage)
        {
            // Builds a raw frame outside the register map; its constant bytes are sent as they
            // are.
            using (var memStream = new MemoryStream())
            using (var w = new BinaryWriter(memStream))
            {
                w.Write((byte) 0x29);
                w.Write((byte) channel);
                w.Write((byte) 0x10);
                w.WriteUInt16(10000);
                w.WriteUInt16(4);
                w.Write((byte) 0x08);
                // Mode word: a positive voltage gives 4 for channels below 4 and 3 otherwise, and
                // zero or negative gives 1. For example, channel 2 at 5.0 gives 4, channel 4 at
                // 5.0 gives 3 and channel 1 at 0 gives 1.
                w.WriteUInt16((ushort)(voltage > 0 ? channel < 4 ? 4 : 3 : 1));
                w.WriteUInt16(1);
                w.WriteSingle(voltage);
                w.WriteUInt16(0);
                // The reply is not checked, so the method returns once the exchange finishes or
                // the call throws.
                _channel.WriteReadOtherProtocol(device.DeviceInfo.Address, memStream.ToArray(), 1000);
            }
        }

        /// <summary>
        /// Set the output voltage.
        /// </summary>
        public void SetOutputVoltage(Device device, int channel, float voltage)
        {
            // The voltage is sent in hundredths, rounded: 3.456 becomes 346 in the single
            // register.
            _channel.WriteSingleRegister(device.DeviceInfo.Address, (ushort)0x9c40,
                                         (ushort)Math.Round(voltage * 100));
        }

        /// <summary>
        /// Set the discrete output state.
        /// </summary>
        public void ChangeDiscreteOut(Device device, ushort num, bool value)
        {
            // The coil number is used as given; ReadCurrentState reads coils 1 and 2 back.
            _channel.WriteSingleCoil(device.DeviceInfo.Address, num, value);
        }

        public void ResetCounterValue(Device device, int channel, float value)
        {
            // Channel 1 writes register 204 and any other channel writes 206. The float's four
            // bytes, in the order BitConverter gives on this machine, are packed into two
            // registers.
            _channel.Write(device.DeviceInfo.Address, (ushort)(channel == 1 ? 204 : 206), BitUtils.BytesToUShorts(BitConverter.GetBytes(value)));
        }

        public IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex)
        {
            var result = new List<ArchiveItem>();
            // Frame layout: four fixed bytes, then the start record as four bytes after
            // NetworkToHostOrder, then the count as a single byte, so only the low eight bits of
            // recordsCount are sent.
            var request = new List<byte>(new byte[] { 0x28, 0x00, 0x08, 0x20 });
            request.AddRange(BitConverter.GetBytes(startRecord.NetworkToHostOrder()));
            request.Add((byte)recordsCount);
            // The first four bytes of the reply are dropped; the rest holds records of
            // ArchiveItem.ValuesCount values each, one after another.
            byte[] data = _channel.WriteReadOtherProtocol(address, request.ToArray(), 1000).Skip(4).ToArray();
            for (int i = 0; i < recordsCount; i++)
            {
                // Record i starts at i times ValuesCount. recordIndex and startRecord go up for
                // every record, including those that ArchiveReader.Read returns as null and that
                // are left out, so the numbering stays in step with the device.
                ArchiveItem item = ArchiveReader.Read(data, i * ArchiveItem.ValuesCount, ArchiveItem.ValuesCount, recordIndex++, startRecord++);
                if (item != null)
                    result.Add(item);
            }
            return result;
        }

        // Число записей архива и номер последней: входные регистры 87-90, не занятые текущим состоянием ни модуля (1-20),
        // ни шлюза МКСОВ ТМ RS того же типа (1-86)
        public uint ReadArchiveRecordsCount(byte address)
        {
            // Two registers are joined into one 32-bit value and passed through NetworkToHostOrder
            // to give the count.
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 87, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        public uint ReadArchiveLastWrited(byte address)
        {
            // Uses the same conversion as the record count, on registers 89-90.
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 89, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        #region --- Upload ---

        /// <summary>
        /// Mirror of ReadAnalogSettings: a 1/0 interpolation flag and the two interpolation bounds.
        /// </summary>
        void WriteAnalogSettings(BinaryWriter w, AnalogChannelSettings settings)
        {
            w.WriteUInt16((ushort)(settings.UseInterpolation ? 1 : 0)); //08
            w.WriteUInt16(settings.InterpolationMin);                           //09
            w.WriteUInt16(settings.InterpolationMax);                           //10
        }

        /// <summary>
        /// Writes the channel type as its numeric value and the impulses per kWh; the start counter
        /// value is not sent here, because ResetCounterValue writes the counters.
        /// </summary>
        void WriteDiscreteInSettings(BinaryWriter w, DiscreteInChannelSettings settings)
        {
            w.WriteUInt16((ushort) settings.ChannelType);
            w.WriteUInt16(settings.ImpulsesOnKwh);
        }

        /// <summary>
        /// Write to the device general information, channels settings and counter information (if available).
        /// </summary>
        public void WriteGeneralInfo(Device device)
        {
            ushort[] buffer;
            GeneralInfo settings = device.GeneralInfo;
            using (var memStream = new MemoryStream())
            using (var w = new BinaryWriter(memStream, Encoding.ASCII))
            {
                w.WriteUInt16(settings.Rs485Address);   // 03
                w.WriteUInt16(settings.Rs485BaudRate);  // 04
                w.WriteUInt16(settings.Rs485Parity);    // 05
                w.WriteUInt16(settings.Rs485StopBits);  // 06

                WriteAnalogSettings(w, settings.AnalogIn1);
                WriteAnalogSettings(w, settings.AnalogIn2);
                WriteAnalogSettings(w, settings.AnalogIn3);

                // The buffer now holds 4 + 9 = 13 registers, split below into the same two ranges
                // that ReadGeneralInfo reads.
                buffer = BitUtils.BytesToUShorts(memStream.ToArray());
            }
            _channel.Write(device.DeviceInfo.Address, 3, buffer.Take(4).ToArray());
            buffer = buffer.Skip(4).ToArray();
            _channel.Write(device.DeviceInfo.Address, 11000, buffer.Take(9).ToArray());

            if (ContainsElcounter)
            {
                using (var memStream = new MemoryStream())
                using (var w = new BinaryWriter(memStream, Encoding.ASCII))
                {
                    WriteDiscreteInSettings(w, settings.Discrete1);
                    WriteDiscreteInSettings(w, settings.Discrete2);

                    buffer = BitUtils.BytesToUShorts(memStream.ToArray());
                }
                // Four registers for the two discrete inputs go to 200-203, only on firmware that
                // has counters.
                _channel.Write(device.DeviceInfo.Address, 200, buffer.ToArray());
            }
        }
        #endregion

        #region --- File operations ---

        /// <summary>
        /// Save device's configuration to a file.
        /// </summary>
        public void SaveToFile(Device device, string fileName)
        {
            // StreamWriter creates the file or overwrites it, and the whole Device object graph is
            // written as XML.
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(Device));
                xmlSerializer.Serialize(sw, device);
            }
        }

        /// <summary>
        /// Load device's configuration from a file.
        /// </summary>
        public Device LoadFromFile(string fileName)
        {
            // Errors opening the file or reading bad XML go to the caller; XmlSerializer reports
            // bad content as InvalidOperationException.
            using (var sw = new StreamReader(fileName))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Device));
                return (Device)serializer.Deserialize(sw);
            }
        }

        #endregion
    }
}
