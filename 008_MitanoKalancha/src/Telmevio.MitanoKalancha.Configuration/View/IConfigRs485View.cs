/*
 * This contract is what the presenter needs from the configuration window: it binds to a presenter
 * and view model, shows filter and time-filter state, reports errors and asks the user to confirm.
 * Its dialogs return what the user chose, such as a scanned key, an edited key id, an export path
 * or a temporary password.
 */
using System;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;

namespace Telmevio.MitanoKalancha.Configuration.View
{
    public interface IConfigRs485View
    {
        /// <summary>
        /// Hands the view both its presenter and the view model it displays.
        /// </summary>
        void Bind(IMitanoKalanchaPresenter presenter, ViewModel.DeviceMitanoKalanchaViewModel model);

        void SetFilters(System.Collections.Generic.KeyValuePair<EventTable.Group, bool>[] groups);
        void SetTimeFilter(bool isEnabled, DateTime? from, DateTime? to);
        void Close();
        
        Key ShowReadKeyFromReaderDialog(int keyIndex);
        
        void ShowErrorForTab(string tabName, string error);
        void ShowError(string message);
        
        bool QueryCloseAndLooseChanges();

        /// <summary>
        /// Runs workerMethod inside a progress dialog, which gives it a WorkerInfo, and returns a
        /// bool result.
        /// </summary>
        bool ShowProgressDialog(Action<Mitano.Configuration.View.ProgressDialog.WorkerInfo> workerMethod, string title);

        bool QueryCanDeleteKey(int index);
        
        bool QueryDeviceDisconnectedWhenSave();

        bool ShowQueryYesNo(string msg, string caption);
        /// <summary>
        /// Takes the current key id bytes and returns the edited bytes.
        /// </summary>
        byte[] EditKeyId(byte[] id);
        string QueryFileToExport(string defaultExtention, string filter);
        void SaveAllToFile();
        bool QuerySaveAllToFile();
        uint QueryTempPassword();
        }
}
