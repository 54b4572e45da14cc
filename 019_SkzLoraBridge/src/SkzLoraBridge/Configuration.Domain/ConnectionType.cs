namespace Telmevio.SkzLoraBridge.Configuration.Domain
{
    /// <summary>
    /// Тип подключения (канал связи с сервером)
    /// </summary>
    public enum ConnectionType : byte
    {
        NotUsed = 1
        , Sim1PrimaryServer
        , Sim1BackupServer
        , Sim1PrimaryCsdV32
        , Sim1PrimaryCsdV110
        , Sim1BackupCsdV32
        , Sim1BackupCsdV110
        , Sim2PrimaryServer
        , Sim2BackupServer
        , Sim2PrimaryCsdV32
        , Sim2PrimaryCsdV110
        , Sim2BackupCsdV32
        , Sim2BackupCsdV110
        , LanPrimaryServer
        , LanBackupServer
    }
}
