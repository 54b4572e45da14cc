using System;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    /// <summary>
    /// Функции ключа ТМ. Имена хранятся в файле конфигурации.
    /// </summary>
    public enum KeyFunctions : byte
    {
        NotUsed = 0,
        NoFunctions = NotUsed,
        OnOnly = 0b10,
        OffOnly = 0b100,
        OnOff = 0b110,
        ForcedDisarm = 0b1000,
        RapidResponseTeamComing = 0b1010,
    }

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
    /// Типы зон.
    /// </summary>
    public enum SensorType
    {
        First = 1,
        Alarm = First,
        Fire = 2,
        GuardZone = 3,
        GuardPerimeter = 4,
        GuardVolume = 5,
        GuardEntranceArea = 6,
        FirePcn = 7,
        Last = FirePcn
    }

    public enum RazdelType
    {
        First = RazdelName1,
        RazdelName1 = 1,
        RazdelName2 = 2,
        RazdelName3 = 3,
        RazdelName4 = 4,
        RazdelName5 = 5,
        RazdelName6 = 6,
        RazdelName7 = 7,
        RazdelName8 = 8,
        RazdelCommon = 17,
        Last = RazdelCommon
    }

    public enum SectionState
    {
        OnGuard,
        NoGuard,
    }
}

namespace Telmevio.Mitano850Rs.Configuration.DataAccess
{
    [Flags]
    public enum ControlOptions : uint
    {
        SupplyVoltageControled = 1 << 0,
        SupplyPresenceControled = 1 << 1,
        CaseOpeningControled = 1 << 2,
        SoundAlertWhenArmDisarm = 1 << 3,
        SoundAlertLowBatteryLvl = 1 << 4,
        SoundAlertAlarm220V = 1 << 5,
        SoundAlertTamper = 1 << 6,
        SoundAlertWhenNoConnection = 1 << 7
    }

    [Flags]
    public enum StatusOptions : uint
    {
        IsSupplyPresent = 1 << 0,
        IsTamperOpen = 1 << 1
    }
}
