/*
 * Describes one firmware image held as an XML document. The document has a Description block with
 * metadata and a run of Page elements, each with hex data and a CRC. ReadOptions copies the
 * metadata into Options and, through the SWVersion entry, sets Version and the parsed FwVersion
 * that equality and ordering use. GetPage then pulls out one page at a time as bytes plus CRC.
 * XmlData must be loaded before either call, because the page list is cached on the first GetPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Telmevio.SKZV110.Configuration.Updates
{
    public class FirmwareUpdate : IEquatable<FirmwareUpdate>, IComparable<FirmwareUpdate>
    {
        private XmlNodeList Pages { get; set; }
        private string _version = null;
        private string _path = null;
        private bool _downloaded = false;

        public FwFlashOptions Options { get; set; }
        public string DeviceName { get; set; }

        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                // The string is parsed on every set, so text that System.Version cannot parse
                // throws here.
                FwVersion = System.Version.Parse(_version);
            }
        }
        public Version FwVersion { get; private set; }

        public string Path
        {
            get => $"http://{_path}";
            set => _path = value;
        }

        public bool Downloaded
        {
            get => _downloaded;
            set => _downloaded = value;
        }

        public string LocalPath { get; set; }
        public XmlDocument XmlData { get; set; }

        public FirmwareUpdate()
        {
            XmlData = new XmlDocument();
            Options = new FwFlashOptions();
        }

        public string GetPath()
        {
            return Path.Substring(0, Path.LastIndexOf("/", StringComparison.Ordinal));
        }

        public string GetFileName()
        {
            return Path.Substring(Path.LastIndexOf("/", StringComparison.Ordinal) + 1);
        }

        public bool Equals(FirmwareUpdate other)
        {
            if (other == null)
                return false;
            // Equals and CompareTo look only at FwVersion, so two images with the same version but
            // different content count as equal.
            return FwVersion == other.FwVersion;
        }

        public int CompareTo(FirmwareUpdate other)
        {
            // A null other sorts before this instance.
            if (other == null)
                return 1;
            return FwVersion.CompareTo(other.FwVersion);
        }

        public void ReadOptions()
        {
            if (XmlData != null && XmlData.HasChildNodes)
            {
                // Only the first Description element is read, and children with names not listed
                // below are skipped.
                var description = XmlData.GetElementsByTagName("Description").Item(0);
                for (int i = 0; i < description.ChildNodes.Count; i++)
                {
                    var node = description.ChildNodes.Item(i);

                    // ReSharper disable once SwitchStatementMissingSomeCases
                    switch (node.Name)
                    {
                        case "MCU":
                            Options.MCU = node.InnerText;
                            break;
                        case "TotalPages":
                            Options.TotalPages = int.Parse(node.InnerText);
                            break;
                        case "FileCRC":
                            // The CRC is held as hex text without a prefix, for example A3F for
                            // 0x0A3F, which is the form FwFlashOptions.GetOptions writes.
                            Options.FileCrc = ushort.Parse(node.InnerText, System.Globalization.NumberStyles.HexNumber);
                            break;

                        case "DeviceType":
                            Options.DeviceTypeFull = node.InnerText;
                            // DeviceName gets the short form, with the first three characters
                            // removed by FwFlashOptions.DeviceType.
                            DeviceName = Options.DeviceType;
                            break;
                        case "HWVersion":
                            Options.HWVersion = node.InnerText;
                            break;
                        case "SWVersion":
                            Options.SWVersion = node.InnerText;
                            // Also sets Version, which parses FwVersion, so a value that
                            // System.Version cannot parse makes ReadOptions throw.
                            Version = Options.SWVersion;
                            break;
                        case "CDate":
                            Options.CDate = node.InnerText;
                            break;
                    }
                }
            }
        }

        public FwPage GetPage(int index)
        {
            // Page elements are collected once from the whole document and reused; replacing
            // XmlData later does not refresh this list.
            if (Pages == null)
                Pages = XmlData.GetElementsByTagName("Page");

            // index is zero-based over the Page elements in document order.
            var fwPages = Pages.Item(index).ChildNodes;

            ushort crc = 0;
            var data = new List<byte>();
            for (int i = 0; i < fwPages.Count; i++)
            {
                var fwPage = fwPages.Item(i);
                // ReSharper disable once SwitchStatementMissingSomeCases
                switch (fwPage.Name)
                {
                    case "Crc":
                        crc = ushort.Parse(fwPage.InnerText,
                            System.Globalization.NumberStyles.HexNumber);
                        break;
                    case "Data":
                        // Space-separated hex bytes: "0A FF" becomes 0x0A, 0xFF. Several Data
                        // nodes are appended in order, and a page with no Crc node keeps a crc of
                        // 0.
                        data.AddRange(fwPage.InnerText.Split(' ')
                            .ToList()
                            .ConvertAll(str =>
                                byte.Parse(str, System.Globalization.NumberStyles.HexNumber)));
                        break;
                }
            }

            return new FwPage(data, crc);
        }
    }
}
