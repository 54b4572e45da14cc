using Telmevio.Mitano432Pe126.Configuration.ViewModel;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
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
