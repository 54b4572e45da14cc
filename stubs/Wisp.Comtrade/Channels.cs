// Stand-in for Wisp.Comtrade: the channel descriptions, data file type and the members the KIP plugin (KipPresenter) calls.
namespace Wisp.Comtrade
{
    public enum DataFileType
    {
        ASCII
    }

    public class AnalogChannelInformation
    {
        public AnalogChannelInformation(string name, string phase, string units, double min, double max)
        {
            Name = name;
            Phase = phase;
            Units = units;
            Min = min;
            Max = max;
        }

        public string Name { get; }
        public string Phase { get; }
        public string Units { get; }
        public double Min { get; }
        public double Max { get; }

        /// <summary>Множитель и смещение: значение = A * отсчёт + B</summary>
        public double A { get; set; } = 1;
        public double B { get; set; }
    }

    public class DigitalChannelInformation
    {
        public DigitalChannelInformation(string name, string phase)
        {
            Name = name;
            Phase = phase;
        }

        public string Name { get; }
        public string Phase { get; }
    }
}
