using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.BolidS2000pp.Configuration.DataAccess
{
    /// <summary>
    /// Чтение и запись С2000-ПП по Modbus
    /// </summary>
    public interface IBolidS2000ppRs485Persister
    {
        IModbusChannel Channel { get; }

        GeneralInfo ReadGeneralInfo(byte address, out CurrentState state);

        CurrentState ReadCurrentState(byte address);

        ZoneConfiguration[] ReadZonesConfigurations(byte address, ushort start, ushort count);

        SectionConfiguration[] ReadSectionsConfigurations(byte address, ushort start, ushort count);

        void WriteZoneState(byte address, int number, ushort state);

        void WriteSectionState(byte address, int number, ushort state);

        void WriteCurrentDateTime(DeviceBolidS2000pp device);

        ushort[] ReadArchiveNewAndOldEventNum(byte address);

        uint ReadArchiveRecordsCount(byte address);

        ArchiveItem ReadArchiveEvent(byte address, ushort number);

        void ClearArchive(byte address);
    }
}
