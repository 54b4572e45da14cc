namespace Telmevio.Kip.Configuration.Domain
{
    /// <summary>
    /// Тип модуля в слоте КИП (регистр типа модуля)
    /// </summary>
    public enum ModuleType : ushort
    {
        Unknown = 0,
        Mipp = 201,
        Mste = 202,
        Misk = 203
    }
}
