using System;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano852U.Configuration.ViewModel;

namespace Telmevio.Mitano852U.Configuration.View
{
    public interface IMitano852UView
    {
        void Bind(Mitano852UPresenter presenter, DeviceMITANO852UViewModel viewModel);

        void Close();

        void ShowError(string message);

        bool ShowProgressDialog(string title, Action<WorkerInfo> work);
    }
}
