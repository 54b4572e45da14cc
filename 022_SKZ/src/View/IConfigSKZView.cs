using System;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SKZ.Configuration.ViewModel;

namespace Telmevio.SKZ.Configuration.View
{
  public interface IConfigSKZView
  {
    void Bind(SKZPresenter presenter, DeviceSKZViewModel model);
    void Close();
    void ShowErrorForTab(string tabName, string error);
    void ShowError(string message);
    bool QueryCloseAndLooseChanges();
    bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title);
  }
}
