namespace Telmevio.Mitano.Configuration.Service.SerialPort
{
    /// <summary>
    /// Класс ошибки порта
    /// </summary>
    public enum GsmErrorClass
    {
        OsError
    }

    /// <summary>
    /// Управление линией DTR (DCB.fDtrControl)
    /// </summary>
    public enum DtrControl : uint
    {
        Disable = 0,
        Enable = 1,
        Handshake = 2
    }

    /// <summary>
    /// Управление линией RTS (DCB.fRtsControl)
    /// </summary>
    public enum RtsControl : uint
    {
        Disable = 0,
        Enable = 1,
        Handshake = 2,
        Toggle = 3
    }
}
