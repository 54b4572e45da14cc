using System;
using System.Collections.Generic;

using Telmevio.Mitano.Configuration.View;
using Telmevio.Mitano432Pe126.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano432Pe126.Configuration.Domain;
using Telmevio.Mitano432Pe126.Configuration.ViewModel;
using ProgressDialog = Telmevio.Mitano.Configuration.View.ProgressDialog;

namespace Telmevio.Mitano432Pe126.Configuration.View
{
    public interface IConfig432PERs485View
    {
        void Bind(MITANO432PEBefore126Presenter presenter, DeviceMITANO432PEBefore126ViewModel model);
        void SetFilters(KeyValuePair<EventTable.Group, bool>[] groups);
        void SetTimeFilter(bool isEnabled, DateTime? from, DateTime? to);
        void Close();
        Key ShowReadKeyFromReaderDialog(int keyIndex);
        void ShowErrorForTab(string tabName, string error);
        void ShowError(string message);
        bool QueryCloseAndLooseChanges();
        bool ShowProgressDialog(Action<ProgressDialog.WorkerInfo> workerMethod, string title);
        bool QueryCanDeleteKey(int index);
        byte[] EditKeyId(byte[] id);
        string QueryFileToExport(string defaultExtention, string filter);
    }
}
