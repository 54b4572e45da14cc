using System;
using System.Collections.Generic;
using System.Linq;
using Telmevio.SKZV2.Configuration.DataAccess;

namespace Telmevio.SKZV2.Configuration.Domain
{
    /// <summary>
    /// Items count as equal when their Ids match. Index, RecordNum and all measured values are
    /// ignored.
    /// </summary>
    public class ArchiveItemComparer : IEqualityComparer<ArchiveItem>
    {
        public bool Equals(ArchiveItem x, ArchiveItem y)
        {
            return y != null && x != null && x.Id == y.Id;
        }

        public int GetHashCode(ArchiveItem obj)
        {
            return base.GetHashCode();
        }
    }
    /// <summary>
    /// One archive record. Potential, Voltage and Amperage stay raw ADC words and are converted
    /// through AdcConverters when shown.
    /// </summary>
    public class ArchiveItem
    {
        public const int ValuesCount = 28;

        /// <param name="index">Индекс записи в архиве</param>
        /// <param name="id">ID записи в архиве</param>
        /// <param name="batteryLvl">Уровень заряда батареи.</param>
        /// <param name="deviceStatus">Статус устройства (СКЗ)</param>
        /// <param name="potential">Уставка потенциала защиты в формате ADC.</param>
        /// <param name="voltage">Напряжение защитного тока в формате ADC.</param>
        /// <param name="amperage">Сила дренажного тока в формате ADC.</param>
        /// <param name="measureTime">Дата (и время) замера значений.</param>
        /// <param name="sendTime">Дата (время) отправки записи.</param>
        /// <param name="isSended">Была ли запись отправлена на сервер?</param>
        /// <param name="errors">Ошибки при чтении записи.</param>
        /// <param name="gsmLvl">Уровень GSM-сигнала</param>
        public ArchiveItem(uint index, uint id, byte batteryLvl, ushort deviceStatus, ushort potential, ushort voltage, ushort amperage,
            DateTime measureTime, DateTime? sendTime, bool isSended, IEnumerable<string> errors,byte gsmLvl, uint recordNum)
        {
            Id = id;
            BatteryLvl = batteryLvl;
            // The raw word is cast without validation, so values not defined in SKZStatus are kept
            // as they are.
            DeviceStatus = (SKZStatus)deviceStatus;
            Potential = potential;
            Voltage = voltage;
            Amperage = amperage;
            MeasureTime = measureTime;
            SendTime = sendTime;
            IsSended = isSended;
            // The sequence is stored as given. HasErrors enumerates it, so a null here makes
            // HasErrors throw.
            Errors = errors;
            GsmLvl = gsmLvl;
            RecordNum = recordNum;
            // Index keeps a public setter and can be reassigned later, while Id and RecordNum stay
            // fixed after construction.
            Index = index;
        }
        /// <summary>
        /// Индекс записи в архиве
        /// </summary>
        public uint Index { get; set; }
        /// <summary>
        /// Идентификатор записи.
        /// </summary>
        public uint Id { get; private set; }
        public uint RecordNum { get; }
        /// <summary>
        /// Уровень заряда батареи.
        /// </summary>
        public byte BatteryLvl { get; private set; }
        /// <summary>
        /// Уровень сигнала GSM-сети.
        /// </summary>
        public byte GsmLvl { get; private set; }
        /// <summary>
        /// Статус СКЗ.
        /// </summary>
        public SKZStatus DeviceStatus { get; private set; }
        /// <summary>
        /// Потенциал защиты в ADC.
        /// </summary>
        public UInt16 Potential { get; private set; }
        /// <summary>
        /// Защитное напряжение в ADC.
        /// </summary>
        public UInt16 Voltage { get; private set; }
        /// <summary>
        /// Значение дренажного тока в ADC.
        /// </summary>
        public UInt16 Amperage { get; private set; }
        /// <summary>
        /// Дата (и время) регистрации записи.
        /// </summary>
        public DateTime MeasureTime { get; private set; }
        /// <summary>
        /// Дата (и время) отправки записи на сервер.
        /// </summary>
        public DateTime? SendTime { get; private set; }
        /// <summary>
        /// Признак отправки записи на сервер.
        /// </summary>
        public bool IsSended { get; private set; }
        /// <summary>
        /// Ошибки, найденные при считывании архивной записи.
        /// </summary>
        public IEnumerable<string> Errors { get; private set; }
        /// <summary>
        /// Признак наличия ошибок при считывании архивной записи.
        /// </summary>
        public bool HasErrors
        {
            // Runs on every access, so a lazy sequence is evaluated again each time.
            get { return Errors.Any(); }
        }
    }
}
