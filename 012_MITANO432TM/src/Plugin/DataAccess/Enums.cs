using System;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
    /// <summary>
    /// Параметры контроля и звуковой сигнализации прибора.
    /// </summary>
    [Flags]
    public enum ControlOptions : uint
    {
        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включен контроль напряжения основного питания прибора.
        /// При этом событие контроля осуществляется в соответствии с порогом вкл/выкл.
        /// </summary>
        SupplyVoltageControled = 1 << 0,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включен контроль наличия основного питания прибора.
        /// Данный признак управляет событием прекращения контроля наличия основного питания.
        /// </summary>
        SupplyPresenceControled = 1 << 1,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включен контроль вскрытия шкафа
        /// </summary>
        CaseOpeningControled = 1 << 2,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включена звуковая сигнализация при постановке /снятии.
        /// </summary>
        SoundAlertWhenArmDisarm = 1 << 3,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включена звуковая сигнализация при низком напряжении питания осн.
        /// </summary>
        SoundAlertLowBatteryLvl = 1 << 4,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включена звуковая сигнализация при «Тревога 220ВОЗ»
        /// </summary>
        SoundAlertAlarm220V = 1 << 5,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включена звуковая сигнализация при «Вскрытие корпуса МП»
        /// </summary>
        SoundAlertTamper = 1 << 6,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// Включена звуковая сигнализация при пропадании/ восстановлении связи.
        /// </summary>
        SoundAlertWhenNoConnection = 1 << 7,

        /// <summary>
        /// Включено =1 Отключено =0.
        /// При «Тревога 220ВОЗ» запрещена постановка на охрану, до индикации «обрыв 220ВОЗ» =0.
        /// </summary>
        NotArmedIfAlarm220V = 1 << 8
    } 
}

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Тип соединения
    /// </summary>
    public enum ConnectionType: byte
    {
        /// <summary>
        /// Не используется.
        /// </summary>
        NotUsed = 1,

        /// <summary>
        /// Канал 1 GPRS. Основной сервер.
        /// </summary>
        Sim1PrimaryServer = 2,

        /// <summary>
        /// Канал 1 GPRS. Резервный сервер.
        /// </summary>
        Sim1BackupServer = 3,

        /// <summary>
        /// Канал 2 GPRS. Основной сервер.
        /// </summary>
        Sim2PrimaryServer = 8,

        /// <summary>
        /// Канал 2 GPRS. Резервный сервер.
        /// </summary>
        Sim2BackupServer = 9,

        /// <summary>
        /// Проводная сеть. Основной сервер.
        /// </summary>
        LanPrimaryServer = 14,

        /// <summary>
        /// Проводная сеть. Резервный сервер.
        /// </summary>
        LanBackupServer = 15
    }

    /// <summary>
    /// Функция клавиши.
    /// </summary>
    public enum KeyFunctions : byte
    {
        /// <summary>
        /// Не использовать.
        /// </summary>
        NotUsed = 0,
        
        /// <summary>
        /// Поставить.
        /// </summary>
        Arm = 0b10,
        
        /// <summary>
        /// Снять.
        /// </summary>
        Disarm = 0b100,

        /// <summary>
        /// Поставить и снять.
        /// </summary>
        ArmAndDisarm = 0b110,
        
        /// <summary>
        /// Снять под принуждением.
        /// </summary>
        DisarmUnderPressure = 0b1000,

        /// <summary>
        /// Бригада РБР.
        /// </summary>
        RapidResponseTeamComing = 0b1010,
    }

    /// <summary>
    /// Действие световой кнопки или напольного переключателя.
    /// </summary>
    public enum PgmAction : byte
    {
        /// <summary>
        /// Замкнуться на Х секунд.
        /// </summary>
        CloseForPeriod = 1,
        
        /// <summary>
        /// Разомкнуться на Х секунд.
        /// </summary>
        OpenForPeriod = 0b10,

        /// <summary>
        /// Снять если «Взят», поставить если «Снят»
        /// </summary>
        DisarmOpenedArmClosed = 0b11,

        /// <summary>
        /// Снять если «Снят», поставить если «Взят»
        /// </summary>
        DisarmClosedArmOpened = 0b100,
        
        /// <summary>
        /// Замкнуться если произошло событие.
        /// </summary>
        CloseForEvent = 0b101,
        
        /// <summary>
        /// Замкнуться до восстановления.
        /// </summary>
        CloseForRestore = 0b110,
        
    }

    /// <summary>
    /// Состояние раздела на момент прихода тревожного сообщения или извещения о взятии/снятии.
    /// </summary>
    public enum SectionState
    {
        /// <summary>
        /// Под охраной (взят).
        /// </summary>
        OnGuard,

        /// <summary>
        /// Снят.
        /// </summary>
        NoGuard,
    }

    /// <summary>
    /// Типы зон.
    /// Для типа зоны = 8 (аналоговый датчика) характерна ситуация, когда группа зон передает значения одного и того же датчика (например, датчик давления).
    /// Значение, которое передается по любому из каналов связи, как параметр события «Значение в зоне X» определяется, как сумма значений в зонах X * A/in0+in1+..+inN, где in0, in1,..., inN - настраиваемые пользователем коэффициенты, A — параметр «Коэффициент аналога» для зоны X.
    /// </summary>
    public enum SensorType: int
    {
        /// <summary>
        /// Первый.
        /// </summary>
        First = 1,

        /// <summary>
        /// 1 Тревога.
        /// </summary>
        Alarm = First,

        /// <summary>
        /// 2 Пожар.
        /// </summary>
        Fire,

        /// <summary>
        /// 3 Охрана зоны.
        /// </summary>
        GuardZone,

        /// <summary>
        /// 4 Охрана периметра.
        /// </summary>
        GuardPerimeter,

        /// <summary>
        /// 5 Охрана объема.
        /// </summary>
        GuardVolume,

        /// <summary>
        /// 6 Входная зона.
        /// </summary>
        GuardEntranceArea,

        /// <summary>
        /// 7 Пожар ПЦН.
        /// </summary>
        FirePcn,
        
        /// <summary>
        /// Аналоговый датчик.
        /// </summary>
        Analog,

        /// <summary>
        /// Последняя.
        /// </summary>
        Last = Analog
    }

    /// <summary>
    /// Тип раздела.
    /// </summary>
    public enum RazdelType : int
    {
        /// <summary>
        /// Первый
        /// </summary>
        First = RazdelName1,

        /// <summary>
        /// Раздел 1.
        /// </summary>
        RazdelName1 = 1,

        /// <summary>
        /// Раздел 2.
        /// </summary>
        RazdelName2,
        /// <summary>
        /// Members here are numbered implicitly, so RazdelName3 is 3 and RazdelName4 is 4. First
        /// refers to RazdelName1 before its declaration, which C# allows, so First is 1. A loop
        /// over First..Last therefore covers exactly the four sections 1 to 4.
        /// </summary>
        RazdelName3,
        /// <summary>
        /// Last is tied to this member, not to the end of the list. If a fifth section is added
        /// here, Last must be moved to it, or range loops stop at 4. A member declared without a
        /// value right after Last would get 5. RazdelCommon is set to 17 explicitly, so it never
        /// falls inside First..Last and range checks leave it out.
        /// </summary>
        RazdelName4,

        /// <summary>
        /// Последний
        /// </summary>
        Last = RazdelName4,

        /// <summary>
        /// Общий
        /// </summary>
        RazdelCommon = 17,
    }
}

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
    /// <summary>
    /// Ситуации индицируемые реле.
    /// </summary>
    [Flags]
    public enum StatusOptions : uint
    {
        /// <summary>
        /// Наличие напряжения на шлейфе осн.
        /// </summary>
        IsSupplyPresent = 1 << 0,

        /// <summary>
        /// Вскрытие Д8 – 0.0 Закрыто.
        /// </summary>
        IsTamperOpen = 1 << 1
    }
}
