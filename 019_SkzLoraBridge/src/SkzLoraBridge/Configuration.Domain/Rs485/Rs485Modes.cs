namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    /// <summary>
    /// Режим интерфейса RS-485 (биты 8-9 регистра настройки интерфейса)
    /// </summary>
    public enum Rs485Modes
    {
        Disabled = 0,
        Master = 1,
        Slave = 2,
        Unknown = 3
    }
}
