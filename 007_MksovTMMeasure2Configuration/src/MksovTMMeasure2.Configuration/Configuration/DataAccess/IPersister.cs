/*
 * Contract for moving a device's settings, live state and archive between the program and the
 * device over a Modbus channel, and for saving a Device to a file and loading it back. Persister
 * implements it.
 */
using System.Collections.Generic;
using Telmevio.MksovTMMeasure2.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    /// <summary>
    /// Loads device configuration from the device and uploads it to the device.
    /// </summary>
    public interface IPersister
    {
        IModbusChannel Channel { get; }

        /// <summary>
        /// Returns the settings, and through state gives the live state from a separate set of
        /// reads.
        /// </summary>
        GeneralInfo ReadGeneralInfo(byte address, out CurrentState state);

        CurrentState ReadCurrentState(byte address);

        void WriteGeneralInfo(Device device);

        void WriteCurrentDateTime(Device device);

        void CalibrateChannel(Device device, int channel, float voltage);

        void ChangeDiscreteOut(Device device, ushort num, bool value);

        void SetOutputVoltage(Device device, int channel, float voltage);

        void ResetCounterValue(Device device, int channel, float value);

        /// <summary>
        /// startRecord picks the first record on the device and recordIndex is the number given to
        /// the first returned item; both go up by one for each record.
        /// </summary>
        IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex);

        uint ReadArchiveRecordsCount(byte address);

        uint ReadArchiveLastWrited(byte address);

        void SaveToFile(Device device, string fileName);

        Device LoadFromFile(string fileName);
    }
}
