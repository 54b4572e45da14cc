namespace Telmevio.Kip.Configuration.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Запись из архива
    /// </summary>
    public class ArchiveItem
    {
        /// <summary>
        /// Количество элементов в записи архива
        /// </summary>
        public const int ValuesCount = 28;

        /// <inheritdoc />
        public ArchiveItem(uint index, uint id, byte batteryLvl, ushort deviceStatus, ushort potential, ushort voltage,
            ushort amperage, DateTime measureTime, DateTime? sendTime, bool isSended, IEnumerable<string> errors, byte gsmLvl, uint recordNum)
        {
            // Id is the only value ArchiveItemComparer uses for equality, so two records with the
            // same Id are treated as the same record.
            Id = id;
            BatteryLvl = batteryLvl;
            // The raw status word is converted by a plain cast; no check is made here that it
            // matches a defined status.
            DeviceStatus = (KipStatus)deviceStatus;
            Potential = potential;
            Voltage = voltage;
            Amperage = amperage;
            MeasureTime = measureTime;
            SendTime = sendTime;
            IsSended = isSended;
            // errors must not be null, because HasErrors calls Any() on it. A lazy sequence is
            // enumerated again on every HasErrors call.
            Errors = errors;
            GsmLvl = gsmLvl;
            RecordNum = recordNum;
            // Index is the only value that stays settable after construction; all the others are
            // fixed here.
            Index = index;
        }

        /// <summary>
        /// Индентификационный номер записи
        /// </summary>
        public uint Index { get; set; }

        /// <summary>
        /// Порядковый номер записи
        /// </summary>
        public uint Id { get; }

        /// <summary>
        /// Номер записи
        /// </summary>
        public uint RecordNum { get; }

        /// <summary>
        /// Уровень заряда батареи
        /// </summary>
        public byte BatteryLvl { get; }

        /// <summary>
        /// Уровень сигнала GSM
        /// </summary>
        public byte GsmLvl { get; }

        /// <summary>
        /// Статус
        /// </summary>
        public KipStatus DeviceStatus { get; }

        /// <summary>
        /// Потенциал
        /// </summary>
        public ushort Potential { get; }

        /// <summary>
        /// Напряжение
        /// </summary>
        public ushort Voltage { get; }

        /// <summary>
        /// Сила тока
        /// </summary>
        public ushort Amperage { get; }

        /// <summary>
        /// Время измерения
        /// </summary>
        public DateTime MeasureTime { get; }

        /// <summary>
        /// Время синхронизации с сервером
        /// </summary>
        public DateTime? SendTime { get; }

        /// <summary>
        /// Синхронизирован с сервером
        /// </summary>
        public bool IsSended { get; }

        /// <summary>
        /// Список ошибок
        /// </summary>
        public IEnumerable<string> Errors { get; }

        /// <summary>
        /// Содержит ошибки конвертации
        /// </summary>
        public bool HasErrors => Errors.Any();
    }
}
