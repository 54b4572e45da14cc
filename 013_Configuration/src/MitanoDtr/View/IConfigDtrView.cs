using System;
using System.Collections.Generic;

using Telmevio.Mitano.Configuration.View;
using Telmevio.MitanoDtr.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.MitanoDtr.Configuration.Domain;
using Telmevio.MitanoDtr.Configuration.ViewModel;
using ProgressDialog = Telmevio.Mitano.Configuration.View.ProgressDialog;

namespace Telmevio.MitanoDtr.Configuration.View
{
    public interface IConfigDtrView
    {
        void Bind(MitanoDtrPresenter presenter, DeviceMitanoDtrViewModel model);
        void SetFilters(KeyValuePair<EventTable.Group, bool>[] groups);
        void SetTimeFilter(bool isEnabled, DateTime? from, DateTime? to);
        void Close();
        void ShowErrorForTab(string tabName, string error);
        void ShowError(string message);
        bool QueryCloseAndLooseChanges();
        bool ShowProgressDialog(Action<ProgressDialog.WorkerInfo> workerMethod, string title);
    }
}
