using System;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SkzLoraBridge.Configuration.ViewModel;

namespace Telmevio.SkzLoraBridge.Configuration.View
{
    public interface IConfigSkzLoraBridgeRs485View
    {
        void Bind(SkzLoraBridgePresenter presenter, DeviceSkzLoraBridgeViewModel deviceViewModel);

        void Close();

        void ShowErrorForTab(string tabName, string error);

        void ShowError(string error);

        bool QueryCloseAndLooseChanges();

        bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title);
    }
}
