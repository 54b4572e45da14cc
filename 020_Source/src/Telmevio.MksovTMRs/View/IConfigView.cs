/*
 * Window contract: Bind attaches a Presenter and DeviceViewModel, and the other members close,
 * show general or per-tab errors, confirm dropping changes, run a worker with progress and ask for
 * an export file.
 */
using System;
using Telmevio.Mitano.Configuration.View;
using ProgressDialog = Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MksovTMRs.Configuration.ViewModel;

namespace Telmevio.MksovTMRs.Configuration.View
{
    public interface IConfigView
    {
        void Bind(Presenter presenter, DeviceViewModel model);

        void Close();

        void ShowErrorForTab(string tabName, string error);

        void ShowError(string message);

        bool QueryCloseAndLooseChanges();

        bool ShowProgressDialog(Action<ProgressDialog.WorkerInfo> workerMethod,
            string title);

        string QueryFileToExport(string defaultExtention, string filter);
    }
}
