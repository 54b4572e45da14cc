using System;
using System.Collections.Generic;
using System.Linq;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    /// <summary>
    /// Данные архива.
    /// </summary>
    public class ArchiveItem
    {
        /// <summary>
        /// Размер массива.
        /// </summary>
        public const int ValuesCount = 28;

        /// <summary>
        /// deviceStatus is taken as UInt16 and cast to SKZStatus. errors is stored as given, so
        /// later changes to the caller's list show up in Errors and HasErrors.
        /// </summary>
        public ArchiveItem(uint index, uint id, byte batteryLvl, UInt16 deviceStatus, UInt16 potential, UInt16 voltage, UInt16 amperage, DateTime measureTime,
            DateTime? sendTime, bool isSended, IEnumerable<string> errors, byte gsmLvl, uint recordNum)
        {
            Id = id;
            BatteryLvl = batteryLvl;
            DeviceStatus = (SKZStatus)deviceStatus;
            Potential = potential;
            Voltage = voltage;
            Amperage = amperage;
            MeasureTime = measureTime;
            SendTime = sendTime;
            IsSended = isSended;
            Errors = errors;
            GsmLvl = gsmLvl;
            RecordNum = recordNum;
            // Index is the only settable property, so an item's position in a query result can be
            // renumbered after it is built.
            Index = index;
        }

        /// <summary>
        /// Индекс записи.
        /// </summary>
        public uint Index { get; set; }

        /// <summary>
        /// Идентификатор записи.
        /// </summary>
        public uint Id { get; }

        /// <summary>
        /// Номер записи.
        /// </summary>
        public uint RecordNum { get; }


        /// <summary>
        /// Процент заряда батареи
        /// </summary>
        public byte BatteryLvl { get; }

        /// <summary>
        /// Уровень сигнала GSM
        /// </summary>
        public byte GsmLvl { get; }

        /// <summary>
        /// Статус прибора.
        /// </summary>
        public SKZStatus DeviceStatus { get; }

        /// <summary>
        /// Потенциал на защитном сооружении.
        /// </summary>
        public UInt16 Potential { get; }
        /// <summary>
        /// Напряжение на СКЗ.
        /// </summary>
        public UInt16 Voltage { get; }
        /// <summary>
        /// Ток дренажа.
        /// </summary>
        public UInt16 Amperage { get; }

        /// <summary>
        /// Время снятия измеренной информации.
        /// </summary>
        public DateTime MeasureTime { get; }

        /// <summary>
        /// Время отправления архивной информации.
        /// </summary>
        public DateTime? SendTime { get; }

        /// <summary>
        /// Запись была отправленна.
        /// </summary>
        public bool IsSended { get; }

        /// <summary>
        /// Ошибки при чтении записи.
        /// </summary>
        public IEnumerable<string> Errors { get; }

        /// <summary>
        /// Запись содержит ошибки.
        /// </summary>
        public bool HasErrors
        {
            // Any is evaluated again on every call, and a null errors argument makes it throw.
            get { return Errors.Any(); }
        }
    }
}
