using System;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    /// <summary>
    /// Snapshot of device readings. SignalStrength and BitErrorRate are nullable, so code reading
    /// them must handle a missing value.
    /// </summary>
    public class CurrentState
    {
        public DateTime DateTime { get; set; }   // Текущая дата/время

        public Byte? SignalStrength { get; set; }	//  Уровень сигнала (Пользователь)

        public Byte? BitErrorRate { get; set; }	    //  Битовая ошибка (Пользователь)

        public float SupplyVoltage { get; set; } 	//  Напряжение питания (Пользователь)

        public Boolean IsSupplyPresent { get; set; }  // Питание 220в есть (Пользователь)

        public Boolean IsCaseOpen { get; set; }    // Крышка Корпуса открыта (Пользователь)
    };
}
