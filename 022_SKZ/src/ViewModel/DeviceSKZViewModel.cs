using System;
using System.Windows.Input;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZ.Configuration.Domain;
using Telmevio.SKZ.Configuration.View;

namespace Telmevio.SKZ.Configuration.ViewModel
{
  public class DeviceSKZViewModel : ViewModelBase
  {
    public const string GeneralPage = "General";

    private readonly DeviceSKZ _device;
    private readonly SKZPresenter _presenter;

    public DeviceSKZViewModel(DeviceSKZ device, SKZPresenter presenter)
    {
      if (device == null)
        throw new ArgumentNullException("device");
      if (presenter == null)
        throw new ArgumentNullException("presenter");
      _device = device;
      _presenter = presenter;

      SetGeneralInfo(_device.GeneralInfo);
      SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, o => IsDirty);
    }

    public GeneralInfoViewModel GeneralInfo { get; private set; }

    public ICommand SaveToDeviceCommand { get; private set; }

    public string Type
    {
      get { return _device.DeviceInfo.Type.GetDescription(); }
    }

    public string SoftwareRevision
    {
      get { return _device.DeviceInfo.SoftwareVersion.ToString(2); }
    }

    public override bool HasErrors
    {
      get { return GeneralInfo.HasErrors; }
    }

    public override bool IsDirty
    {
      get { return base.IsDirty || GeneralInfo.IsDirty; }
      set { base.IsDirty = value; }
    }

    public static explicit operator DeviceSKZ(DeviceSKZViewModel deviceSkzViewModel)
    {
      return deviceSkzViewModel == null ? null : deviceSkzViewModel._device;
    }

    public void SetGeneralInfo(GeneralInfo generalInfo)
    {
      if (generalInfo == null)
        throw new ArgumentNullException("generalInfo");
      if (GeneralInfo != null && ReferenceEquals(generalInfo, (GeneralInfo)GeneralInfo))
        return;

      _device.GeneralInfo = generalInfo;
      GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
      OnPropertyChanged("GeneralInfo");
    }

    public override string GetError(string propertyName)
    {
      if (propertyName == GeneralPage)
        return GeneralInfo.Error;
      return base.GetError(propertyName);
    }

    private void SaveToDeviceProc(object arg)
    {
      if (!_presenter.SaveToDevice())
        return;

      IsDirty = false;
      GeneralInfo.IsDirty = false;
      GeneralInfo.AlarmsMask.IsDirty = false;
    }
  }
}
