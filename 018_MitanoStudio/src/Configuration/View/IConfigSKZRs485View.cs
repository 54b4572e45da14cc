/*
 * Contract for the configuration window. The presenter attaches itself and the view model through
 * Bind, then uses the other members to report errors, ask the user questions, run background work
 * and pick export files.
 */
using System;
using Telmevio.Mitano.Configuration.View;
using ProgressDialog = Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SKZV110.Configuration.ViewModel;

namespace Telmevio.SKZV110.Configuration.View
{
    public interface IConfigSKZRs485View
    {
        void Bind(SKZPresenter presenter, DeviceSKZViewModel model);
        void Close();

        void ShowErrorForTab(string tabName, string error);

        void ShowError(string message);

        bool QueryCloseAndLooseChanges();

        bool ShowProgressDialog(Action<ProgressDialog.WorkerInfo> workerMethod, string title);

        string QueryFileToExport(string defaultExtention, string filter);
    }
}
