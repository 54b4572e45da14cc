/*
 * Byte and int enums for PGM actions, connection slots, sensor kinds, key functions, section state
 * and section names.
 */
namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    /// <summary>
    /// The values start at 1, so a zero byte or default(PgmAction) matches no named action.
    /// </summary>
    public enum PgmAction : byte
    {
        CloseForPeriod = 1,
        OpenForPeriod = 2,
        DisarmOpenedArmClosed = 3,
        DisarmClosedArmOpened = 4,
        CloseForEvent = 5,
        CloseForRestore = 6,
    }

    /// <summary>
    /// The values skip around (1, 2, 3, 8, 9, 14, 15), so other byte values cast to this type have
    /// no name.
    /// </summary>
    public enum ConnectionType : byte
    {
        NotUsed = 1,
        Sim1PrimaryServer = 2,
        Sim1BackupServer = 3,
        Sim2PrimaryServer = 8,
        Sim2BackupServer = 9,
        LanPrimaryServer = 14,
        LanBackupServer = 15,
    }
    public enum SensorType : byte
    {
        /// <summary>
        /// First and Last alias Alarm and Analog420Ma, which mark the range 1 to 10 for loops and
        /// range checks.
        /// </summary>
        First = Alarm,
        Alarm = 1,
        Fire = 2,
        GuardZone = 3,
        GuardPerimeter = 4,
        GuardVolume = 5,
        GuardEntranceArea = 6,
        FirePcn = 7, // PCN,
        WaterLeak = 8, // Water leakage detector
        GasLeak = 9,    // Gas leak
        Analog420Ma = 10,   // Analog 4-20 mA
        Last = Analog420Ma
    }
    
    public enum KeyFunctions : byte
    {
        NotUsed = 0,
        /// <summary>
        /// Arm is 2 and Disarm is 4, and ArmAndDisarm ORs them into 6. RapidResponseTeamComing is
        /// 10, which equals Arm | DisarmUnderPressure (2 | 8), so a bitwise test for either of
        /// those also matches it.
        /// </summary>
        Arm = 1 << 1,
        Disarm = 1 << 2,
        ArmAndDisarm = Arm | Disarm,
        DisarmUnderPressure =1 << 3, 
        RapidResponseTeamComing = 10,   // Rapid Response Team Coming" (Tactical Response Team Coming)
    }

    public enum SectionState
    {
        OnGuard = 0,
        NoGuard = 1,
    }

    public enum RazdelType : int
    {
        First = RazdelName1,
        RazdelName1 = 1,
        RazdelName2 = 2,
        RazdelName3 = 3,
        RazdelName4 = 4,
        RazdelName5 = 5,
        RazdelName6 = 6,
        RazdelName7 = 7,
        /// <summary>
        /// RazdelCommon is 17, which lies outside the First to Last range of 1 to 8, so a loop over
        /// that range skips it.
        /// </summary>
        RazdelName8 = 8,RazdelCommon =17,
        Last = RazdelName8
    }
}
