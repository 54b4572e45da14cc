using System;
using System.Windows;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano.Configuration.View
{
    /// <summary>
    /// Главное окно для MainPresenter
    /// </summary>
    public interface IMainView
    {
        void SetPresenter(MainPresenter presenter);

        void LogMessage(string message);

        void LogMessage(string message, Color color);

        Window GetWindow();

        void ShowConfigControl(UIElement control, DeviceViewModel deviceViewModel);

        void HideConfigControl();

        void ShowProgress(int progressPercentage, ChannelViewModel channelViewModel);

        void HandleSearchComplete(SearchResult searchResult, string message);

        void ShowDeviceDisconnectedMessage(DeviceViewModel deviceViewModel, Exception exception);
    }
}
