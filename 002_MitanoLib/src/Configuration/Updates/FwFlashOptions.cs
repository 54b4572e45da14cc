/*
 * Holds the options that describe a firmware image: target MCU, device type, hardware and software
 * versions, a date string, page count and file CRC. It also holds the page geometry used when
 * flashing. GetOptions turns these into a name-to-text dictionary, and Equals compares every
 * field.
 */
using System;
using System.Collections.Generic;

namespace Telmevio.Mitano.Configuration.Updates
{
    public class FwFlashOptions : IEquatable<FwFlashOptions>
    {
        #region Опции прошивки
        private string _deviceType;

        public string MCU { get; set; }
        public string DeviceType
        {
            get
            {
                // DeviceType and DeviceTypeFull share one field, and DeviceType drops the first
                // three characters. A stored XY-Name reads as Name, and a stored value shorter
                // than three characters makes Substring throw.
                return _deviceType == null ? null : _deviceType.Substring(3);
            }
            set
            {
                _deviceType = value;
            }
        }
        public string DeviceTypeFull
        {
            get { return _deviceType; }
            set
            {
                _deviceType = value;
            }
        }
        public Version HWVersion { get; set; }
        public Version SWVersion { get; set; }
        public string CDate { get; set; }
        #endregion

        #region Прошивка и память устройства

        /// <summary>
        /// The default geometry is PageSize 256, LineSize 16 and LinesCount 16 (16 × 16 = 256). The
        /// setters do not check these values against each other.
        /// </summary>
        private int _pageSize = 256;

        private int _lineSize = 16;

        private int _linesCount = 16;

        public int PageSize {
            get
            {
                return _pageSize;
            }
            set
            {
                _pageSize = value;
            }
        }

        public int LineSize {
            get
            {
                return _lineSize;
            }
            set
            {
                _lineSize = value;
            }
        }

        public int LinesCount {
            get
            {
                return _linesCount;
            }
            set
            {
                _linesCount = value;
            }
        }
        #endregion

        public int TotalPages { get; set; }

        public ushort FileCrc { get; set; }
        
        public Dictionary<String, String> GetOptions()
        {
            var options = new Dictionary<String, String>();

            options["TotalPages"] = this.TotalPages.ToString();
            // TotalPages and FileCRC are always present. The CRC is written as uppercase hex
            // without padding, so 0x0ABC becomes ABC.
            options["FileCRC"] = this.FileCrc.ToString("X");

            if (MCU != null) options["MCU"] = MCU;
            // The null check uses the trimmed getter, but the full stored string is what goes into
            // the dictionary.
            if (DeviceType != null) options["DeviceType"] = DeviceTypeFull;
            if (HWVersion != null) options["HWVersion"] = HWVersion.ToString();
            if (SWVersion != null) options["SWVersion"] = SWVersion.ToString();
            if (CDate != null) options["CDate"] = CDate;

            return options;
        }
        #region Сравнение

        public bool Equals(FwFlashOptions option)
        {
            bool result = true;

            if (option == null) return false;

            result &= this.PageSize == option.PageSize;
            result &= this.LineSize == option.LineSize;
            result &= this.LinesCount == option.LinesCount;
            result &= this.TotalPages == option.TotalPages;
            result &= this.FileCrc == option.FileCrc;
            result &= this.MCU == option.MCU;
            result &= this.DeviceTypeFull == option.DeviceTypeFull;
            // The static object.Equals treats two null versions as equal, and a null against a
            // non-null as different.
            result &= Equals(this.HWVersion, option.HWVersion);
            result &= Equals(this.SWVersion, option.SWVersion);
            result &= this.CDate == option.CDate;

            return result;
        }
        #endregion
    }
}
