using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SdzV3.Configuration.Domain;

namespace Telmevio.SdzV3.Configuration.ViewModel
{
    /// <summary>
    /// Разрешение сигнализации по битам GeneralInfo.AlarmsEnableMask
    /// </summary>
    public class AlarmsEnableMaskViewModel : ViewModelBase
    {
        private readonly GeneralInfo _generalInfo;

        public AlarmsEnableMaskViewModel(GeneralInfo generalInfo)
        {
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
        }

        /// <summary>Аварии общие</summary>
        public bool CommonAlarms { get { return GetBit(0); } set { SetBit(0, value); } }

        /// <summary>Аварии вторичные</summary>
        public bool SecondaryAlarms { get { return GetBit(1); } set { SetBit(1, value); } }

        /// <summary>Дверь открыта</summary>
        public bool DoorOpen { get { return GetBit(2); } set { SetBit(2, value); } }

        /// <summary>Пожар</summary>
        public bool Fire { get { return GetBit(4); } set { SetBit(4, value); } }

        /// <summary>Высокий уровень жидкости</summary>
        public bool HighLiquidLevel { get { return GetBit(5); } set { SetBit(5, value); } }

        /// <summary>Уровень жидкости выше порогового</summary>
        public bool LiquidLevelAboveThreshold { get { return GetBit(6); } set { SetBit(6, value); } }

        public override bool IsDirty
        {
            get { return base.IsDirty; }
            set
            {
                if (base.IsDirty == value)
                    return;
                base.IsDirty = value;
                OnPropertyChanged(nameof(IsDirty));
            }
        }

        private bool GetBit(int bit)
        {
            return (_generalInfo.AlarmsEnableMask & (1 << bit)) != 0;
        }

        private void SetBit(int bit, bool value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (GetBit(bit) == value)
                return;
            if (value)
                _generalInfo.AlarmsEnableMask |= (ushort)(1 << bit);
            else
                _generalInfo.AlarmsEnableMask &= (ushort)~(1 << bit);
            OnPropertyChanged(propertyName);
            IsDirty = true;
        }
    }
}
