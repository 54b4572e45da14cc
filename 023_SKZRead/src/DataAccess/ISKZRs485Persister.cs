/*
 * Contract for reading a device's settings, live state and archive over an IModbusChannel by bus
 * address. It also writes groups of settings back from a DeviceSKZ and saves or loads that object
 * as a file. Read methods take the address as a parameter, and write methods take it from the
 * device.
 */
using System.Collections.Generic;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SKZV2.Configuration.Domain;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
  public interface ISKZRs485Persister
  {
    IModbusChannel Channel { get; }
    GeneralInfo ReadGeneralInfo(byte address, out CurrentState state);
    CurrentState ReadCurrentState(byte address);
    IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex);
    uint ReadArchiveRecordsCount(byte address);
    uint ReadArchiveLastWrited(byte address);
    void WriteGeneralInfo(DeviceSKZ device);
    void WriteControlRegister(DeviceSKZ device);
    void WriteServiceModeRegisters(DeviceSKZ device);
    void WriteElcounterStartKwh(DeviceSKZ device);
    void WriteCurrentDateTime(DeviceSKZ device);
    void SaveToFile(DeviceSKZ device, string fileName);
    DeviceSKZ LoadFromFile(string fileName);
  }
}
