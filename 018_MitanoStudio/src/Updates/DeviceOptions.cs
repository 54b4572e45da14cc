/*
 * Holds the identity a device bootloader reports, decodes it from a fixed-layout reply, and
 * compares it with the parameters of a firmware file. ParseData slices ASCII fields at fixed
 * offsets, drops zero bytes and turns empty fields into "-". EqualsFwOptions works on those
 * strings, so ParseData must run first; on a blank instance its Substring calls meet null strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telmevio.SKZV110.Configuration.Updates
{
    internal class DeviceOptions
    {
        #region Параметры ответом на получение параметров устройство 

        /// <summary>
        /// Старшая версия загрузчика
        /// </summary>
        public string BootVersion { get; private set; }

        public string BootRevision { get; private set; }

        public string BootVersionFull { get; private set; }

        /// <summary>
        /// Размещество
        /// </summary>
        public string MCU { get; private set; }
        
        /// <summary>
        /// Тип устройства
        /// </summary>
        private string _deviceType;

        /// <summary>
        /// Тип устройства в конфигурационных файлах
        /// </summary>
        public string DeviceType
        {
            // Returns the stored type without its first three characters; EqualsFwOptions compares
            // the untrimmed field instead.
            get
            {
                if (_deviceType == null)
                {
                    return null;
                }

                return _deviceType.Substring(3);
            }

            set
            {
                _deviceType = value;
            }
        }

        /// <summary>
        /// Версия Железа
        /// </summary>
        public string HWVersion { get; private set; }

        /// <summary>
        /// Версия ПО
        /// </summary>
        public string SWVersion { get; private set; }

        /// <summary>
        /// Дата компиляции ПО
        /// </summary>
        public string CDate { get; private set; }

        #endregion Параметры ответом на получение параметров устройство

        public DeviceOptions()
        {
        }

        public DeviceOptions(byte[] data)
        {
            this.ParseData(data);
        }

        /// <summary>
        /// Layout: byte 0 is the boot version, 1 the revision, 2-16 MCU, 17-36 device type, 37-43
        /// hardware, 44-50 software and 51-58 build date; GetRange throws if data is shorter than
        /// 59 bytes.
        /// </summary>
        public void ParseData(byte[] data)
        {
            var bList = data.ToList();
            this.BootVersion = Encoding.ASCII.GetString(data, 0, 1);
            this.BootRevision = Encoding.ASCII.GetString(data, 1, 1);
            this.BootVersionFull = this.BootVersion + "." + this.BootRevision;
            this.MCU = GetStringFromBytes(bList.GetRange(2, 15));
            this.DeviceType = GetStringFromBytes(bList.GetRange(17, 20));
            this.HWVersion = GetStringFromBytes(bList.GetRange(37, 7));
            this.SWVersion = GetStringFromBytes(bList.GetRange(44, 7));
            this.CDate = GetStringFromBytes(bList.GetRange(51, 8));
        }

        private static string GetStringFromBytes(IEnumerable<byte> data)
        {
            // Every zero byte is removed, not only trailing padding, so the bytes 'A', 0, 'B' read
            // as "AB".
            var bytes = data.Where(b => b != 0).ToArray();
            if (bytes.Length == 0)
            {
                return "-";
            }

            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Returns null when the device software looks newer than the file, otherwise whether MCU,
        /// type and hardware major version all match; the null returns are reached whatever the
        /// earlier comparisons gave.
        /// </summary>
        public bool? EqualsFwOptions(FwFlashOptions other)
        {
            bool result = true;
            // MCU names also match when one is the other plus a trailing "A".
            result &= this.MCU == other.MCU || this.MCU + "A" == other.MCU || this.MCU == other.MCU + "A";
            result &= this._deviceType == other.DeviceTypeFull;
            // Only the part before the first '.' is compared, so "2.1" and "2.3" match; a version
            // with no '.' makes Substring get -1 and throw.
            result &= this.HWVersion.Substring(0, this.HWVersion.IndexOf('.')) == other.HWVersion.Substring(0, other.HWVersion.IndexOf('.'));
            // Only the number after the first '.' counts: device "1.15" against file "1.12" gives
            // 15 > 12 and returns null. Without a '.', IndexOf gives -1 and the whole string is
            // parsed.
            var swNum = int.Parse(this.SWVersion.Substring(this.SWVersion.IndexOf('.') + 1));
            var swNumOther = int.Parse(other.SWVersion.Substring(other.SWVersion.IndexOf('.') + 1));
            if (swNum > swNumOther)
            {
                return null;
            }

            // With equal numbers the build dates decide, parsed with the current culture; a file
            // date of "-" skips this.
            if (swNum == swNumOther && other.CDate != "-")
            {
                var dateThis = DateTime.Parse(this.CDate);
                var dateOther = DateTime.Parse(other.CDate);
                if (dateThis > dateOther)
                {
                    return null;
                }
            }

            return result;
        }
    }
}
