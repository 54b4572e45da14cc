using Telmevio.Mitano852Pe.Configuration.ViewModel;

namespace Telmevio.Mitano852Pe.Configuration.View
{
    public interface IConfig852PeView
    {
        void Bind(Mitano852PePresenter presenter, ConnectionPropertiesViewModel connectionProperties);
        void SetCurrentState(CurrentStateViewModel currentState);
        void ShowError(string message);
        void Close();
    }
}
