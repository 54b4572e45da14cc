using System;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Kip.Configuration.ViewModel;

namespace Telmevio.Kip.Configuration.View
{
    public interface IConfigKipRs485View
    {
        void Bind(KipPresenter presenter, DeviceKipViewModel viewModel);

        void Close();

        bool QueryCloseAndLooseChanges();

        bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title);

        void ShowError(string message);

        void ShowErrorForTab(string tabName, string error);

        string QueryFileToExport(string defaultExt, string filter);
    }
}
