/*
 * Models one firmware update file. Its XML document supplies the image options through ReadOptions
 * and the page bytes through GetPage, and XmlData must be loaded before either runs. Equality and
 * ordering compare FwVersion, which the Version setter, and so ReadOptions, keeps in step with the
 * software version.
 */
using System;
using System.Linq;
using System.Xml;

namespace Telmevio.Mitano.Configuration.Updates
{
    /// <summary>
    /// Pairs a page's bytes with the CRC read from its Crc element. readonly fixes the list
    /// reference, not the list's contents.
    /// </summary>
    public struct FwPage //Структура данных, хранит страницу
    {
        public readonly System.Collections.Generic.List<Byte> Data;
        public readonly UInt16 CRC;
        public FwPage(System.Collections.Generic.List<Byte> data, UInt16 crc)
        {
            Data = data;
            CRC = crc;
        }
    }
    //Класс для хранения файла прошивки (точнее модели описывающей прошивку)
    public class FirmwareUpdate: IEquatable<FirmwareUpdate>, IComparable<FirmwareUpdate>
    {
        public FwFlashOptions Options { get; set; } // Опции обновления

        public string DeviceName { get; set; } 
        private Version _version;
        /// <summary>
        /// Every assignment also copies the value into FwVersion, which is what Equals and
        /// CompareTo use.
        /// </summary>
        public Version Version { 
            get { return _version; }   
            set
            {
                _version = value;
                FwVersion = _version;
            }
        }
        public Version FwVersion { get; private set; }
        private string _path;
        public string Path
        {
            // A scheme prefix is prepended on every read, so Path always contains '/' and the
            // splits below always find one.
            get { return "http://" + _path; }
            set { _path = value; }
        } //Путь в интернете к обновлению
        
        private bool _downloaded;
        
        public bool Downloaded
        {
            get { return _downloaded; }
            set { _downloaded = value; }
        } //Скачано ли обновление
        
        public string LocalPath { get; set; } //Локальный путь к обновлению
        
        public XmlDocument XmlData { get; set; } // Данные, прочитанные из файла обновления
        
        private XmlNodeList Pages { get; set; } //Список всех страниц обновления
        
        public FirmwareUpdate()
        {
            XmlData = new XmlDocument();
            Options = new FwFlashOptions();
        }
        /// <summary>
        /// Returns everything before the last '/', while GetFileName returns everything after it.
        /// </summary>
        public string GetPath()
        {
            return Path.Substring(0, Path.LastIndexOf("/"));
        }
        public string GetFileName()
        {
            return Path.Substring(Path.LastIndexOf("/") + 1);
        }


        #region Implementation of IEquatable<FirmwareUpdate>

        /// <summary>
        /// Only FwVersion is compared, using Version's value equality. Options are ignored, and two
        /// updates with null versions count as equal.
        /// </summary>
        public bool Equals(FirmwareUpdate other)
        {
            if (other == null)
                return false;
    
            if (FwVersion == other.FwVersion)
                return true;
     
            return false;
        }

        #endregion

        #region Implementation of IComparable<FirmwareUpdate>

        /// <summary>
        /// A null other sorts first. This instance's FwVersion must be non-null, or CompareTo
        /// throws.
        /// </summary>
        public int CompareTo(FirmwareUpdate other)
        {
            if (other == null)
                return 1;

            return FwVersion.CompareTo(other.FwVersion);
        }

        #endregion

        //Чтение данных о загружаемой прошивке
        public void ReadOptions()
        {
            // Only the first Description element is read, and unknown child names are skipped.
            // Page count, versions and the hexadecimal FileCRC go through Parse, so malformed text
            // throws.
            if (XmlData != null && XmlData.HasChildNodes)
            {
                var node = XmlData.GetElementsByTagName("Description").Item(0);

                for (var i = 0; i < node.ChildNodes.Count; i++)
                {
                    var firmNode = node.ChildNodes.Item(i);

                    switch (firmNode.Name)
                    {
                        case "MCU":
                            Options.MCU = firmNode.InnerText;
                            break;
                        case "TotalPages":
                            Options.TotalPages = int.Parse(firmNode.InnerText);
                            break;
                        case "FileCRC":
                            Options.FileCrc = ushort.Parse(firmNode.InnerText, System.Globalization.NumberStyles.HexNumber);
                            break;
                        case "DeviceType":
                            Options.DeviceTypeFull = firmNode.InnerText;
                            DeviceName = Options.DeviceType;
                            break;
                        case "HWVersion":
                            Options.HWVersion = Version.Parse(firmNode.InnerText);
                            break;
                        case "SWVersion":
                            Options.SWVersion = Version.Parse(firmNode.InnerText);
                            // Assigning Version also sets FwVersion, so once read, updates compare
                            // by their SWVersion.
                            Version = Options.SWVersion;
                            break;
                        case "CDate":
                            Options.CDate = firmNode.InnerText;
                            break;
                    }
                }
            }
        }

        //Метод чтения данных конкретной страници
        public FwPage GetPage(int index)
        {
            // Cached on first call. The index is zero-based over all Page elements in document
            // order.
            if (Pages == null)
            {
                Pages = XmlData.GetElementsByTagName("Page");
            }
            var page = Pages.Item(index).ChildNodes;
            ushort crc = 0;
            var datas = new System.Collections.Generic.List<byte>();

            for (var i = 0; i < page.Count; i++)
            {
                var firmNode = page.Item(i);

                switch (firmNode.Name)
                {
                    case "Crc":
                        // Parsed as hexadecimal. If several Crc elements appear, the last one
                        // wins.
                        crc = ushort.Parse(firmNode.InnerText, System.Globalization.NumberStyles.HexNumber);
                        break;
                    case "Data":
                        // Tokens are split on single spaces, and each is a hex byte: for example,
                        // 0A FF adds 10 and 255. Several Data elements are appended in order, and
                        // a doubled space yields an empty token that makes Parse throw.
                        datas.AddRange(firmNode.InnerText.Split(' ').ToList()
                            .ConvertAll(str => byte.Parse(str, System.Globalization.NumberStyles.HexNumber)));
                        break;
                }
            }
            return new FwPage(datas, crc);
        }
    }
}
