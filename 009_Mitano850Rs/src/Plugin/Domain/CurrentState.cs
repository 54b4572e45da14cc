using System;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    /// <summary>
    /// Live readings from the device. DeviceMITANO850Rs does not save or load this object, so it
    /// starts empty after a configuration is read.
    /// </summary>
    public class CurrentState
    {
        /// <summary>
        /// Gets or sets the Текущие данные date and time.
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Gets or sets the напряжение питания.
        /// </summary>
        public float SupplyVoltage { get; set; }

        /// <summary>
        /// Gets or sets the наличие напряжения питания.
        /// </summary>
        public bool IsSupplyPresent { get; set; }

        /// <summary>
        /// Gets or sets the признак открытия корпуса.
        /// </summary>
        public bool IsCaseOpen { get; set; }


        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="CurrentState"/>.
        /// </summary>
        public CurrentState()
        {
        }
    }
}
