// Stand-in for Wisp.Comtrade's RecordWriter: writes a COMTRADE (IEEE C37.111-1999) record as a .cfg and an ASCII .dat file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Wisp.Comtrade
{
    public class RecordWriter
    {
        internal const string DateFormat = "dd/MM/yyyy,HH:mm:ss.ffffff";
        private const int MaxSample = 32767;

        private readonly List<AnalogChannelInformation> _analogs = new List<AnalogChannelInformation>();
        private readonly List<DigitalChannelInformation> _digitals = new List<DigitalChannelInformation>();
        private readonly List<Tuple<long, double[], bool[]>> _samples = new List<Tuple<long, double[], bool[]>>();

        public string stationName = string.Empty;
        public string deviceId = string.Empty;
        public DateTime startTime;
        public DateTime triggerTime;

        public void AddAnalogChannel(AnalogChannelInformation channel)
        {
            _analogs.Add(channel);
        }

        public void AddDigitalChannel(DigitalChannelInformation channel)
        {
            _digitals.Add(channel);
        }

        /// <summary>
        /// Добавить отсчёт: время от начала записи в микросекундах, значения аналоговых и дискретных каналов
        /// </summary>
        public void AddSample(long timestamp, double[] analogs, bool[] digitals)
        {
            if (analogs.Length != _analogs.Count || digitals.Length != _digitals.Count)
                throw new ArgumentException("Число значений не совпадает с числом каналов.");
            _samples.Add(Tuple.Create(timestamp, analogs, digitals));
        }

        /// <summary>
        /// Записать файлы .cfg и .dat (имя файла - любое из них)
        /// </summary>
        public void SaveToFile(string fileName, DataFileType type)
        {
            var inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < _analogs.Count; i++)
            {
                var values = _samples.Select(s => s.Item2[i]).DefaultIfEmpty(0).ToArray();
                double min = values.Min(), max = values.Max();
                _analogs[i].B = (max + min) / 2;
                _analogs[i].A = max > min ? (max - min) / (2 * MaxSample) : 1;
            }

            var cfg = new StringBuilder();
            cfg.AppendLine(stationName + "," + deviceId + ",1999");
            cfg.AppendLine(string.Format(inv, "{0},{1}A,{2}D", _analogs.Count + _digitals.Count, _analogs.Count, _digitals.Count));
            for (int i = 0; i < _analogs.Count; i++)
            {
                var c = _analogs[i];
                cfg.AppendLine(string.Format(inv, "{0},{1},{2},,{3},{4:R},{5:R},0,{6},{7},1,1,P", i + 1, c.Name, c.Phase, c.Units, c.A, c.B, -MaxSample, MaxSample));
            }
            for (int i = 0; i < _digitals.Count; i++)
                cfg.AppendLine(string.Format(inv, "{0},{1},{2},,0", i + 1, _digitals[i].Name, _digitals[i].Phase));
            cfg.AppendLine("50");
            cfg.AppendLine("1");
            cfg.AppendLine("0," + _samples.Count);
            cfg.AppendLine(startTime.ToString(DateFormat, inv));
            cfg.AppendLine(triggerTime.ToString(DateFormat, inv));
            cfg.AppendLine(type.ToString());
            cfg.AppendLine("1");
            File.WriteAllText(Path.ChangeExtension(fileName, ".cfg"), cfg.ToString(), Encoding.ASCII);

            var dat = new StringBuilder();
            for (int n = 0; n < _samples.Count; n++)
            {
                var s = _samples[n];
                dat.Append((n + 1).ToString(inv)).Append(',').Append(s.Item1.ToString(inv));
                for (int i = 0; i < _analogs.Count; i++)
                    dat.Append(',').Append(((long)Math.Round((s.Item2[i] - _analogs[i].B) / _analogs[i].A)).ToString(inv));
                foreach (var d in s.Item3)
                    dat.Append(',').Append(d ? '1' : '0');
                dat.AppendLine();
            }
            File.WriteAllText(Path.ChangeExtension(fileName, ".dat"), dat.ToString(), Encoding.ASCII);
        }
    }
}
