// Stand-in for Wisp.Comtrade's RecordReader: reads back a COMTRADE record (.cfg and ASCII .dat) written by RecordWriter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Wisp.Comtrade
{
    public class ConfigurationHandler
    {
        public string StationName { get; internal set; }
        public string DeviceId { get; internal set; }
        public List<AnalogChannelInformation> AnalogChannelInformations { get; } = new List<AnalogChannelInformation>();
        public List<DigitalChannelInformation> DigitalChannelInformations { get; } = new List<DigitalChannelInformation>();
        public DateTime StartTime { get; internal set; }
    }

    public class RecordReader
    {
        private readonly List<string[]> _samples;

        public RecordReader(string fileName)
        {
            var inv = CultureInfo.InvariantCulture;
            var lines = File.ReadAllLines(Path.ChangeExtension(fileName, ".cfg"));
            var head = lines[0].Split(',');
            Configuration = new ConfigurationHandler { StationName = head[0], DeviceId = head[1] };
            var counts = lines[1].Split(',');
            int analogs = int.Parse(counts[1].TrimEnd('A'), inv), digitals = int.Parse(counts[2].TrimEnd('D'), inv);
            for (int i = 0; i < analogs; i++)
            {
                var f = lines[2 + i].Split(',');
                Configuration.AnalogChannelInformations.Add(new AnalogChannelInformation(f[1], f[2], f[4], 0, 0)
                    { A = double.Parse(f[5], inv), B = double.Parse(f[6], inv) });
            }
            for (int i = 0; i < digitals; i++)
            {
                var f = lines[2 + analogs + i].Split(',');
                Configuration.DigitalChannelInformations.Add(new DigitalChannelInformation(f[1], f[2]));
            }
            var next = 2 + analogs + digitals + 1;
            next += 1 + int.Parse(lines[next], inv);
            Configuration.StartTime = DateTime.ParseExact(lines[next], RecordWriter.DateFormat, inv);
            _samples = File.ReadAllLines(Path.ChangeExtension(fileName, ".dat")).Where(l => l.Length > 0).Select(l => l.Split(',')).ToList();
        }

        public ConfigurationHandler Configuration { get; }

        /// <summary>Значения аналогового канала (с нуля) в первичных величинах</summary>
        public IReadOnlyList<double> GetAnalogPrimaryChannel(int channelNumber)
        {
            var c = Configuration.AnalogChannelInformations[channelNumber];
            return _samples.Select(s => c.A * double.Parse(s[2 + channelNumber], CultureInfo.InvariantCulture) + c.B).ToList();
        }
    }
}
