/*
 * Carries firmware image metadata and page layout for flashing. The metadata mirrors the
 * Description tags that FirmwareUpdate.ReadOptions reads, and GetOptions turns it back into a
 * tag-to-text dictionary with the same keys. The layout defaults to 256-byte pages made of 16
 * lines of 16 bytes. Equals compares every field, layout included.
 */
using System;
using System.Collections.Generic;

namespace Telmevio.SKZV110.Configuration.Updates
{
    public class FwFlashOptions : IEquatable<FwFlashOptions>
    {
        public string MCU { get; set; }
        public string DeviceType
        {
            // DeviceType and DeviceTypeFull share one field; the short form drops the first three
            // characters, so ABC123 reads as 123 here.
            get => _deviceType?.Substring(3);
            set => _deviceType = value;
        }

        public string DeviceTypeFull
        {
            get => _deviceType;
            set => _deviceType = value;
        }
        public string HWVersion { get; set; }
        public string SWVersion { get; set; }

        public string CDate { get; set; }

        #region Firmware settings
        /// <summary>
        /// 16 lines of 16 bytes give the 256-byte default page. The three values have independent
        /// setters, so changing one does not update the others.
        /// </summary>
        private int _pageSize = 256;
        public int PageSize
        {
            get => _pageSize;
            set => _pageSize = value;
        }

        private int _lineSize = 16;
        public int LineSize
        {
            get => _lineSize;
            set => _lineSize = value;
        }

        private int _linesCount = 16;
        public int LinesCount
        {
            get => _linesCount;
            set => _linesCount = value;
        }

        public int TotalPages { get; set; }
        public ushort FileCrc { get; set; }
        private string _deviceType;

        public Dictionary<string, string> GetOptions()
        {
            var options = new Dictionary<string, string>();
            options["TotalPages"] = TotalPages.ToString();
            // Upper-case hex with no padding, for example 0x0A3F becomes A3F, which ReadOptions
            // parses back.
            options["FileCRC"] = FileCrc.ToString("X");
            if (MCU != null)
                options["MCU"] = MCU;
            // The check uses the short DeviceType, but the full string is stored, so reading the
            // options back restores the same value.
            if (DeviceType != null)
                options["DeviceType"] = DeviceTypeFull;
            if (HWVersion != null)
                options["HWVersion"] = HWVersion;
            if (SWVersion != null)
                options["SWVersion"] = SWVersion;
            if (CDate != null)
                options["CDate"] = CDate;
            return options;
        }

        /// <summary>
        /// String fields compare by ordinal value, and null equals null.
        /// </summary>
        public bool Equals(FwFlashOptions option)
        {
            bool result = true;
            if (option == null)
                return false;
            result &= PageSize == option.PageSize;
            result &= LineSize == option.LineSize;
            result &= LinesCount == option.LinesCount;
            result &= TotalPages == option.TotalPages;
            result &= FileCrc == option.FileCrc;

            result &= MCU == option.MCU;
            result &= DeviceTypeFull == option.DeviceTypeFull;
            result &= HWVersion == option.HWVersion;
            result &= SWVersion == option.SWVersion;
            result &= CDate == option.CDate;
            return result;
        }
        #endregion
    }
}
