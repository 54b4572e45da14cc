using System;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SKZ.Configuration.DataAccess;
using Telmevio.SKZ.Configuration.Domain;
using Telmevio.SKZ.Configuration.ViewModel;

namespace Telmevio.SKZ.Configuration.View
{
  public class SKZPresenter
  {
    private IConfigSKZView _view;
    private readonly ISKZRs485Persister _persister;
    private readonly DeviceSKZViewModel _deviceViewModel;
    private readonly IMyLog _log;

    public SKZPresenter(Rs485DeviceInfo deviceInfo, ISKZRs485Persister persister, IHost host)
    {
      if (deviceInfo == null)
        throw new ArgumentNullException("deviceInfo");
      if (persister == null)
        throw new ArgumentNullException("persister");
      _persister = persister;
      _log = host.GetLogger(typeof(SKZPresenter));
      _deviceViewModel = new DeviceSKZViewModel(new DeviceSKZ(deviceInfo), this);
    }

    public void Bind(IConfigSKZView view)
    {
      if (view == null)
        throw new ArgumentNullException("view");
      _view = view;
      _view.Bind(this, _deviceViewModel);
    }

    public void ReadGeneralInfo(WorkerInfo workerInfo)
    {
      _log.Debug("Reading general info...");
      var device = (DeviceSKZ)_deviceViewModel;
      _deviceViewModel.SetGeneralInfo(_persister.ReadGeneralInfo(device.DeviceInfo.Address));
      workerInfo.Progress("Общие настройки", 100);
    }

    public bool SaveToDevice()
    {
      if (_deviceViewModel.HasErrors)
      {
        _view.ShowErrorForTab(DeviceSKZViewModel.GeneralPage, _deviceViewModel.GetError(DeviceSKZViewModel.GeneralPage));
        return false;
      }
      try
      {
        return _view.ShowProgressDialog(info =>
        {
          info.Progress("Общие настройки", 0);
          _persister.WriteGeneralInfo((DeviceSKZ)_deviceViewModel);
          info.Progress("Завершено", 100);
        }, "Запись");
      }
      catch (TimeoutException ex)
      {
        _view.ShowError("Произошла ошибка сохранения.\n\n" + ex.Message);
        return false;
      }
    }

    public bool Disconnect(Exception exception)
    {
      var device = (DeviceSKZ)_deviceViewModel;
      if (exception != null)
        _log.ErrorFormat("Device disconnected ({0}): {1}.", device.DeviceInfo.Name, exception);
      if (_deviceViewModel.IsDirty && _view != null && !_view.QueryCloseAndLooseChanges())
        return false;
      if (_view != null)
      {
        _view.Close();
        _view = null;
      }
      device.DeviceInfo.NotifyDisconnected(_persister.Channel, exception);
      return true;
    }
  }
}
