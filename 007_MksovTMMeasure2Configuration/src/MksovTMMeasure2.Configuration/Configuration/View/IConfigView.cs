/*
 * Contract that a configuration window implements for the presenter. Bind connects it to a
 * Presenter and a DeviceViewModel, and the other members let the presenter close it, show errors,
 * ask about unsaved changes or an export file, and run work under a progress dialog.
 */
using System;
using Telmevio.MksovTMMeasure2.Configuration.ViewModel;
using ProgressDialog = Telmevio.Mitano.Configuration.View.ProgressDialog;

namespace Telmevio.MksovTMMeasure2.Configuration.View
{
    /// <summary>
    /// Common interface of configuration view. It bound with presenter.
    /// </summary>
    public interface IConfigView
    {
        void Bind(Presenter presenter, DeviceViewModel model);

        void Close();

        void ShowErrorForTab(string tabName, string error);

        void ShowError(string message);

        bool QueryCloseAndLooseChanges();

        bool ShowProgressDialog(Action<ProgressDialog.WorkerInfo> workerMethod, string title);

        string QueryFileToExport(string defaultExtention, string filter);
    }
}
