using System;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SdzV3.Configuration.ViewModel;

namespace Telmevio.SdzV3.Configuration.View
{
    public interface IConfigSDZRs485View
    {
        void Bind(SDZPresenter presenter, DeviceSDZViewModel deviceViewModel);

        void Close();

        void ShowErrorForTab(string tabName, string error);

        void ShowError(string error);

        bool QueryCloseAndLooseChanges();

        bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title);
    }
}
