/*
 * Parses a fixed-layout device information block into boot version, MCU, device type, hardware and
 * software versions and a date string, and compares these with a FwFlashOptions instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;



namespace Telmevio.Mitano.Configuration.Updates
{
    class DeviceOptions
    {
        public string BootVersion { get; private set; }
        public string BootRevision { get; private set; }
        public string BootVersionFull { get; private set; }
        public string MCU { get; private set; }

        private string _deviceType;
        public string DeviceType
        {
            // Drops the first three characters, while EqualsFwOptions compares the full value. A
            // value shorter than three characters, such as "-", makes this throw.
            get { return _deviceType == null ? null : _deviceType.Substring(3); }
            set { _deviceType = value; }
        }
        public Version HWVersion { get; private set; }        
        public Version SWVersion { get; private set; }    
        public string CDate { get; private set; }


        public DeviceOptions() { }

        public DeviceOptions(byte[] data)
        {
            ParseData(data);
        }

        public void ParseData(byte[] data)
        {
            try
            {
                // Layout: byte 0 boot version, 1 revision, 2–16 MCU, 17–36 device type, 37–43 and
                // 44–50 versions, 51–58 date, so 59 bytes are needed. Any exception is swallowed,
                // and properties not yet reached keep their old values.
                var listData = data.ToList();
                BootVersion = Encoding.ASCII.GetString(data, 0, 1);
                BootRevision = Encoding.ASCII.GetString(data, 1, 1);
                BootVersionFull = BootVersion + "." + BootRevision;
                MCU = GetStringFromBytes(listData.GetRange(2, 15));
                DeviceType = GetStringFromBytes(listData.GetRange(17, 20));
                HWVersion = Version.Parse(GetStringFromBytes(listData.GetRange(37, 7)).Trim(new char[] { ' ', '\0' }));
                SWVersion = Version.Parse(GetStringFromBytes(listData.GetRange(44, 7)).Trim(new char[] { ' ', '\0' }));
                CDate = GetStringFromBytes(listData.GetRange(51, 8));
            }
            catch (Exception)
            {
            }
        }

        private static string GetStringFromBytes(IEnumerable<byte> data)
        {
            // NUL and quote bytes are dropped anywhere in the range; if none remain, the result is
            // "-".
            byte[] byteArray = data.Where(b => b != '\0' && b != '\"').ToArray();
            return (byteArray.Length != 0) ? Encoding.ASCII.GetString(byteArray) : "-";
        }

        public bool? EqualsFwOptions(FwFlashOptions other)
        {         
            // проверяем идентичность
            var ident = true;
            // An MCU name matches itself or itself plus a trailing "A", so "X" matches "XA".
            ident &= MCU == other.MCU || MCU + "A" == other.MCU || MCU == other.MCU + "A";
            ident &= (_deviceType == other.DeviceTypeFull);
            ident &= HWVersion.Major == other.HWVersion.Major;
            
            // Otherwise both dates are parsed, and an unparsable one throws FormatException. The
            // result is never null.
            if (SWVersion != other.SWVersion || other.CDate == "-") // не заполнено в классе FwFlashOptions
                return ident;
            
            DateTime.Parse(CDate);
            DateTime.Parse(other.CDate);

            return ident;
        }


    }
}
