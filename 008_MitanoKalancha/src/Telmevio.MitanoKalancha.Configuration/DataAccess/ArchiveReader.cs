/*
 * Parses one fixed-layout event record from a byte buffer into an ArchiveItem, reading fields
 * strictly in order: a discarded two-byte control code, two six-byte timestamps, then address,
 * object index, protocol, attribute and code, three single bytes, two GSM quality bytes and two
 * supply bytes, 28 bytes in all. Bad field values do not stop parsing; SetError formats them into
 * a list carried by the item. IsEmpty then decides whether the record is a blank slot, for which
 * Read returns null. A buffer shorter than 28 bytes ends in an exception that Read does not catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Telmevio.Mitano.Configuration;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;


namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    /// <summary>
    /// Пакет данных из журнала событий
    /// </summary>
    public static class ArchiveReader
    {
        /// <summary>
        /// Читает один ArchiveItem из журнала событий
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static ArchiveItem Read(byte[] bytes, int index)
        {
            // Disposing the BinaryReader at the end of the block also disposes the MemoryStream it
            // wraps.
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // Messages go into the ArchiveItem instead of being thrown, so one bad field never
                // loses the rest of the record.
                var errors = new List<string>();

                // прочитан контрольный код записи
                reader.ReadUInt16();

                // Stays DateTime.MinValue when the timestamp is absent or malformed, and IsEmpty
                // counts that as a blank field.
                var registered = DateTime.MinValue;

                try
                {
                    var registeredFromDevice = reader.ReadDateTime(DateTimeKind.Local);
                    // ReadDateTime gives null for all-0xFF or all-0x00 bytes; a missing
                    // registration time is an error, unlike a missing transfer time.
                    if (registeredFromDevice == null)
                    {
                        SetError(errors, "Время регистрации события отсутствует.");
                    }
                    else
                    {
                        registered = registeredFromDevice.Value;
                    }
                }
                catch (FormatException e)
                {
                    SetError(errors, e.Message);
                }

                DateTime? transferred = null;
                try
                {
                    transferred = reader.ReadDateTime(DateTimeKind.Local);
                }
                catch (FormatException e)
                {
                    SetError(errors, e.Message);
                }

                var ControllerAddress = reader.ReadByte();
                // Two-byte fields are passed through BitUtils.NetworkToHostOrder after ReadUInt16.
                var objectIndex = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                var protocol = reader.ReadByte(); 
                var attribute = reader.ReadByte();
                var code = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                // The lookup uses the aliased EventTable keyed by both code and attribute; a miss
                // adds an error, but the raw code is still stored in the item.
                if (!EventTable.FindItem(code, attribute, out EventTable.Item rec))
                {
                    SetError(errors, "Код/атрибут {0}/{1} не найдены в таблице.", code, attribute);
                }

                var razdel = reader.ReadByte();
                var zoneOrUser = reader.ReadByte();
                var chanel = reader.ReadByte();
                var gsmSignalStrength = reader.ReadByte();
                // Accepted values are 0 to 31 or 99: 31 and 99 pass, while 32 or 255 add an error.
                if (gsmSignalStrength > 31 && gsmSignalStrength != 99)
                {
                    SetError(errors, "Недопустимое значение уровня сети {0}.", gsmSignalStrength);
                }

                var gsmBitErrorRate = reader.ReadByte();
                // Same rule as the signal strength, with the range 0 to 7 plus 99.
                if (gsmBitErrorRate > 7 && gsmBitErrorRate != 99)
                {
                    SetError(errors, "Недопустимое значение уровня ошибок {0}.", gsmBitErrorRate);
                }
                
                var supplyStatus = reader.ReadByte();
                // The byte is stored in tenths, so 123 becomes 12.3f and the largest possible
                // value is 25.5f.
                var supplyVoltage = (float)reader.ReadByte() / 10;

                var item = new ArchiveItem(
                    index,
                    registered,
                    transferred,
                    ControllerAddress,
                    objectIndex,
                    protocol,
                    attribute,
                    code,
                    razdel,
                    zoneOrUser,
                    chanel,
                    gsmSignalStrength,
                    gsmBitErrorRate,
                    supplyStatus,
                    supplyVoltage,
                    errors
                );
                
                return IsEmpty(item) ? null : item;
            }
        }

        /// <summary>
        /// string.Format parses the text even without arguments, so a message with a stray brace
        /// would throw FormatException here.
        /// </summary>
        private static void SetError(ICollection<string> errors, string format, params object[] args)
        {
            var err = string.Format(format, args);
            errors.Add(err);
        }

        /// <summary>
        /// Counts blank markers (MinValue time, null transfer time, 0xFF bytes, 0xFFFF words) and
        /// treats the record as empty at 11 or more of the 14 checks. An all-0xFF record gives null
        /// timestamps and markers in every byte and word field, 13 hits, so Read returns null for
        /// it.
        /// </summary>
        private static bool IsEmpty(ArchiveItem archiveItem)
        {
            int nullableCount = 0;
            if (archiveItem.Registered == DateTime.MinValue) nullableCount++;
            if (archiveItem.Transferred == null) nullableCount++;
            if (archiveItem.ControllerAddress == byte.MaxValue) nullableCount++;
            if (archiveItem.ObjectIndex == ushort.MaxValue) nullableCount++;
            if (archiveItem.Protocol == byte.MaxValue) nullableCount++;
            if (archiveItem.Attribute == byte.MaxValue) nullableCount++;
            if (archiveItem.Code == ushort.MaxValue) nullableCount++;
            if (archiveItem.Razdel == byte.MaxValue) nullableCount++;
            if (archiveItem.ZoneOrUser == byte.MaxValue) nullableCount++;
            if (archiveItem.Chanel == byte.MaxValue) nullableCount++;
            if (archiveItem.GsmSignalStrength == byte.MaxValue) nullableCount++;
            if (archiveItem.GsmBitErrorRate == byte.MaxValue) nullableCount++;
            if (archiveItem.SupplyStatus == byte.MaxValue) nullableCount++;
            if (Math.Abs(archiveItem.SupplyVoltage - byte.MaxValue) < 0.000001f) nullableCount++;
            
            return (nullableCount >= 11);
        }

    }
}
