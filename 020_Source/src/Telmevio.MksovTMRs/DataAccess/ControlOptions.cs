using System;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    /// <summary>
    /// Each member is a separate bit, so options combine with bitwise OR; for example 0x01 | 0x08
    /// gives 0x09.
    /// </summary>
    [Flags]
    public enum ControlOptions : uint
    {
        /// <summary>
        /// Контроль цепи питания 220В
        /// </summary>
        SupplyVoltageControled = 0x01u,
        SupplyPresenceControled = 0x02u,
        /// <summary>
        /// Контроль вскрытия корпуса
        /// </summary>
        CaseOpeningControled = 0x04u,
        /// <summary>
        /// Звуковая сигнализация при постановке, снятии с/к
        /// </summary>
        SoundAlertWhenArmDisarm = 0x08u
    }
}
