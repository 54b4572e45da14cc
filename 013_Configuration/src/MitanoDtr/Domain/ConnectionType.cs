namespace Telmevio.MitanoDtr.Configuration.Domain
{
    /// <summary>
    /// Канал связи (значения те же, что у ИСТОК 852U; у DTR только SIM-карты и серверы).
    /// </summary>
    public enum ConnectionType : byte
    {
        NotUsed = 1
        , Sim1PrimaryServer = 2
        , Sim1BackupServer = 3
        , Sim2PrimaryServer = 8
        , Sim2BackupServer = 9
    }
}
