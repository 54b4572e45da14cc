using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZ.Configuration.Domain;

namespace Telmevio.SKZ.Configuration.ViewModel
{
  /// <summary>
  /// Разрешение сигнализаций: биты маски GeneralInfo.AlarmsMask
  /// </summary>
  public class AlarmsEnableMaskViewModel : ViewModelBase
  {
    private readonly GeneralInfo _generalInfo;

    public AlarmsEnableMaskViewModel(GeneralInfo generalInfo)
    {
      if (generalInfo == null)
        throw new ArgumentNullException("generalInfo");
      _generalInfo = generalInfo;
    }

    public override bool IsDirty
    {
      get { return base.IsDirty; }
      set
      {
        if (base.IsDirty == value)
          return;
        base.IsDirty = value;
        OnPropertyChanged("IsDirty");
      }
    }

    public bool CommonAlarms
    {
      get { return GetBit(0); }
      set { SetBit(0, value); }
    }

    public bool SecondaryAlarms
    {
      get { return GetBit(1); }
      set { SetBit(1, value); }
    }

    public bool DoorOpen
    {
      get { return GetBit(2); }
      set { SetBit(2, value); }
    }

    public bool Fire
    {
      get { return GetBit(4); }
      set { SetBit(4, value); }
    }

    public bool HighLiquidLevel
    {
      get { return GetBit(5); }
      set { SetBit(5, value); }
    }

    public bool LiquidLevelAboveThreshold
    {
      get { return GetBit(6); }
      set { SetBit(6, value); }
    }

    private bool GetBit(int bit)
    {
      return (_generalInfo.AlarmsMask.Value & (1 << bit)) != 0;
    }

    private void SetBit(int bit, bool value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      if (GetBit(bit) == value)
        return;
      _generalInfo.AlarmsMask.Value = (UInt16)(value
        ? _generalInfo.AlarmsMask.Value | (1 << bit)
        : _generalInfo.AlarmsMask.Value & ~(1 << bit));
      IsDirty = true;
      OnPropertyChanged(propertyName);
    }
  }
}
