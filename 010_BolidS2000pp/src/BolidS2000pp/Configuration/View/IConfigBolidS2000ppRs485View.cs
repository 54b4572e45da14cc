using Telmevio.BolidS2000pp.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.View
{
    public interface IConfigBolidS2000ppRs485View
    {
        void Bind(BolidS2000PpPresenter presenter, DeviceBolidS2000ppViewModel viewModel);

        void Close();

        bool QueryCloseAndLooseChanges();

        void ShowError(string message);
    }
}
