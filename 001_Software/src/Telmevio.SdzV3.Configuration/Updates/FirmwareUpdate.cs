/*
 * Describes one firmware package held as an XML document: its version, download location and local
 * state, plus the flashing options and page data taken from that document. ReadOptions copies the
 * children of the first Description element into Options and sets DeviceName and Version from
 * them. GetPage extracts one Page's CRC and data bytes on demand. Instances compare and order only
 * by FwVersion, which the Version setter keeps in step with the version string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Telmevio.SdzV3.Configuration.Updates
{
    public class FirmwareUpdate : IEquatable<FirmwareUpdate>, IComparable<FirmwareUpdate>
    {
        private string _version;
        private string _path;
        private bool _downloaded;

        public FwFlashOptions Options { get; set; }
        public String DeviceName { get; set; }
        public String Version
        {
            get { return _version; }
            set
            {
                _version = value;
                // Every assignment reparses the string; a null or malformed value makes
                // System.Version.Parse throw.
                FwVersion = System.Version.Parse(_version);
            }
        }

        public System.Version FwVersion {
            get;
            private set;
        }

        public String Path
        {
            get { return "http://" + _path; }
            set { _path = value; }
        }

        public bool Downloaded
        {
            get { return _downloaded; }
            set { _downloaded = value; }
        }

        public string LocalPath { get; set; }

        public XmlDocument XmlData { get; set; }

        private XmlNodeList Pages { get; set; }

        public FirmwareUpdate()
        {
            XmlData = new XmlDocument();
            Options = new FwFlashOptions();
        }

        public String GetPath()
        {
            return Path.Substring(0, Path.LastIndexOf("/"));
        }

        public String GetFileName()
        {
            return Path.Substring(Path.LastIndexOf("/") + 1);
        }
        #region Сравнение

        public bool Equals(FirmwareUpdate other)
        {
            // Equality and ordering look only at FwVersion, so two packages with the same version
            // but different paths or data count as equal.
            return other != null && FwVersion == other.FwVersion;
        }

        public int CompareTo(FirmwareUpdate other)
        {
            return other == null ? 1 : FwVersion.CompareTo(other.FwVersion);
        }
        #endregion
        #region Чтение настроек
        public void ReadOptions()
        {
            if (XmlData != null && XmlData.HasChildNodes)
            {
                // Only the first Description element is used. If the document has none, the
                // indexer yields null and the loop throws.
                var descriptions = XmlData.GetElementsByTagName("Description")[0];
                for (int i = 0; i < descriptions.ChildNodes.Count; i++)
                {
                    var optionNode = descriptions.ChildNodes[i];

                    // Unknown child names are skipped. TotalPages is decimal while FileCRC is hex,
                    // so 1A2B gives 6699.
                    switch (optionNode.Name)
                    {
                        case "MCU":
                            Options.MCU = optionNode.InnerText;
                            break;

                        case "TotalPages":
                            Options.TotalPages = int.Parse(optionNode.InnerText);
                            break;

                        case "FileCRC":
                            Options.FileCrc = ushort.Parse(optionNode.InnerText, NumberStyles.HexNumber);
                            break;

                        case "DeviceType":
                            Options.DeviceTypeFull = optionNode.InnerText;
                            DeviceName = Options.DeviceType;
                            break;

                        case "HWVersion":
                            Options.HWVersion = optionNode.InnerText;
                            break;

                        case "SWVersion":
                            Options.SWVersion = optionNode.InnerText;
                            // Setting Version here also updates FwVersion, so Equals and CompareTo
                            // reflect the package contents only after ReadOptions has run.
                            Version = Options.SWVersion;
                            break;

                        case "CDate":
                            Options.CDate = optionNode.InnerText;
                            break;
                    }

                }
            }
        }
        #endregion

        public FwPage GetPage(int index)
        {
            // The Page list is fetched once and cached; later calls reuse the list taken from the
            // XmlData present at the first call.
            if (Pages == null)
            {
                Pages = XmlData.GetElementsByTagName("Page");
            }

            // The index is zero-based over all Page elements in document order. An index past the
            // end makes Item return null, and this line then throws.
            var page = Pages.Item(index).ChildNodes;

            ushort crc = 0;
            var dataList = new List<byte>();

            for (int i = 0; i < page.Count; i++)
            {
                var item = page.Item(i);
                switch (item.Name)
                {
                    case "Crc":
                        crc = ushort.Parse(item.InnerText, NumberStyles.HexNumber);
                        break;

                    case "Data":
                        // Data holds space-separated hex bytes, so "0A FF 10" becomes 10, 255, 16.
                        // Several Data children are appended in order, and if several Crc children
                        // exist, the last one wins.
                        dataList.AddRange(item.InnerText
                                                .Split(' ')
                                                .ToList()
                                                .ConvertAll(str => byte.Parse(str, NumberStyles.HexNumber))
                        );
                        break;
                }
            }

            return new FwPage(dataList, crc);
        }
    }
}
