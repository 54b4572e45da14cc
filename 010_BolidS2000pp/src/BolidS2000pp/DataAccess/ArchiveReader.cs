/*
 * Parses one binary event-archive record into an ArchiveItem. Read takes the record number, the
 * length byte and the event code, then walks the tag-prefixed attributes. It reads a fixed-size
 * value for each known tag and skips unknown tags by their length byte, and ReadDateTime supplies
 * the six-byte Date value. A buffer shorter than the record makes BinaryReader throw
 * EndOfStreamException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration;

namespace Telmevio.BolidS2000pp.Configuration.DataAccess
{
    public static class ArchiveReader
    {
        #region ReadDateTime

        /// <summary>
        /// Reads six bytes in the order hour, minute, second, day, month and two-digit year (plus
        /// 2000). An impossible combination such as month 0 yields DateTime.MinValue instead of
        /// throwing.
        /// </summary>
        private static DateTime ReadDateTime(BinaryReader r)
        {
            var hour = r.ReadByte();
            var min = r.ReadByte();
            var sec = r.ReadByte();
            var day = r.ReadByte();
            var month = r.ReadByte();
            var year = r.ReadByte() + 2000;
            try
            {
                return new DateTime(year,month,day,hour,min,sec);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        #endregion

        #region Read

        public static ArchiveItem Read(byte[] bytes, int recordNum)
        {
            
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                // The record layout is a 2-byte number, a 1-byte length, a 1-byte event code, then
                // the attributes. len is treated as covering the code byte plus the attribute
                // bytes, hence attrLen = len - 1.
                var id = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                var len = r.ReadByte();
                var code= r.ReadByte();

                var attributes = new List<KeyValuePair<ArchiveItem.ArchiveAttributes, object>>();
                if (len > 1)
                {
                    var attrLen = len - 1;
                    // i counts the attribute bytes consumed: the inner i++ covers the tag, the
                    // loop's own increment covers the length byte, and each case adds its value
                    // size. Example: len 5 gives attrLen 4, one UserNumber attribute consumes 1 +
                    // 1 + 2 = 4 bytes, and the loop ends.
                    for (var i = 0; i < attrLen; i++)
                    {
                        var attr = (ArchiveItem.ArchiveAttributes) r.ReadByte();
                        i++;
                        // This is the value's length byte. Known tags read their fixed size
                        // regardless of it; only unknown tags use it.
                        var attrVal = r.ReadByte();
                        switch (attr)
                        {
                            case ArchiveItem.ArchiveAttributes.UserNumber:
                                attributes.Add(new KeyValuePair<ArchiveItem.ArchiveAttributes, object>(attr, BitUtils.NetworkToHostOrder(r.ReadUInt16())));
                                i += 2;
                                break;
                            case ArchiveItem.ArchiveAttributes.SectionNumber:
                                attributes.Add(new KeyValuePair<ArchiveItem.ArchiveAttributes, object>(attr, BitUtils.NetworkToHostOrder(r.ReadUInt16())));
                                i += 2;
                                break;
                            case ArchiveItem.ArchiveAttributes.ZoneNumber:
                                attributes.Add(new KeyValuePair<ArchiveItem.ArchiveAttributes, object>(attr, BitUtils.NetworkToHostOrder(r.ReadUInt16())));
                                i += 2;
                                break;
                            case ArchiveItem.ArchiveAttributes.RelayNumber:
                                attributes.Add(new KeyValuePair<ArchiveItem.ArchiveAttributes, object>(attr, BitUtils.NetworkToHostOrder(r.ReadUInt16())));
                                i += 2;
                                break;
                            case ArchiveItem.ArchiveAttributes.RelayStatus:
                                attributes.Add(new KeyValuePair<ArchiveItem.ArchiveAttributes, object>(attr, BitUtils.NetworkToHostOrder(r.ReadUInt16())));
                                i += 2;
                                break;
                            // Date takes six bytes through ReadDateTime, so it adds 6 where the
                            // 16-bit attributes add 2.
                            case ArchiveItem.ArchiveAttributes.Date:
                                attributes.Add(new KeyValuePair<ArchiveItem.ArchiveAttributes, object>(attr, ReadDateTime(r)));
                                i += 6;
                                break;
                            case ArchiveItem.ArchiveAttributes.SectionId:
                                attributes.Add(new KeyValuePair<ArchiveItem.ArchiveAttributes, object>(attr, BitUtils.NetworkToHostOrder(r.ReadUInt16())));
                                i += 2;
                                break;
                            // An unknown tag is skipped by its length byte, which keeps the reader
                            // aligned on the next tag.
                            default:
                                r.ReadBytes(attrVal);
                                i += attrVal;
                                break;
                        }
                    }
                }

                return new ArchiveItem(id, code, attributes);
            }
        }

        #endregion
        #region Errors

        /// <summary>
        /// Formats a message with string.Format and appends it to errors.
        /// </summary>
        private static void SetError(ICollection<string> errors, string format, params object[] args)
        {
            var error = string.Format(format, args);
            errors.Add(error);
        }

        #endregion
    }
}
