/*
 * Main window of the configurator. It shows a tree of channels and devices, a search progress bar,
 * a timestamped log and a panel that holds the configuration control of the connected device, and
 * it passes user actions on to a MainPresenter. Public methods such as ShowProgress,
 * HandleSearchComplete, ShowConfigControl and ShowDeviceDisconnectedMessage update the window for
 * their caller. Whether a search is running is not kept in a field: SetControlsSearchState writes
 * it into the search button's caption and IsControlsInSearchingState reads it back. One shared
 * context menu is set up again on each right-click for the clicked tree node, and its arm and
 * disarm submenus list the device's sections and send guard commands through two RelayCommands.
 */
using Mitano.Enums;
using Mitano.Enums.Devices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using log4net;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.ViewModel;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Telmevio.Mitano.Configuration.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IMainView
    {
        /// <summary>
        /// Writes errors to the log4net log, which is separate from the on-screen log in txtLog.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(MainWindow));
        /// <summary>
        /// Caption of the search button when no search is running. IsControlsInSearchingState
        /// compares the caption against this value, so the caption text serves as the search-state
        /// flag.
        /// </summary>
        private const string SSearch = "Поиск";
        /// <summary>
        /// Assigned by SetPresenter and used by almost every handler and by OnSourceInitialized, so
        /// SetPresenter must be called before the window is shown.
        /// </summary>
        private MainPresenter _presenter;
        /// <summary>
        /// Channel whose name was last logged during the current search. ShowProgress logs a line
        /// only when the reported channel differs from it. It is reset to null when a search starts
        /// or completes, so the first progress report of each search is always logged.
        /// </summary>
        private ChannelViewModel _searchingChannelViewModel;
        /// <summary>
        /// Configuration control now hosted in configControl. A non-null value means a device is
        /// connected, and ShowConfigControl and HideConfigControl always set or clear it together
        /// with _connectedDevice.
        /// </summary>
        private UIElement _connectedControl;
        private DeviceViewModel _connectedDevice;
        /// <summary>
        /// Menu items of the shared context menu. Their DataContext is set on each right-click to
        /// the clicked node's view model, and the click handlers and commands read it back.
        /// </summary>
        private readonly MenuItem _miSearch;
        private readonly MenuItem _miToggleDevice;
        private readonly MenuItem _miReloadConfigFromDevice;
        private readonly MenuItem _miSendCommandArming;
        private readonly MenuItem _miSendCommandDisarming;
        private ContextMenu _contextMenu;
        /// <summary>
        /// Commands bound to each section entry of the arm and disarm submenus. Each receives that
        /// entry's SectionInfoViewModel as its parameter.
        /// </summary>
        private RelayCommand _sendCommandArm;
        private RelayCommand _sendCommandDisarm;

        public MainWindow()
        {
            InitializeComponent();
            // Sets the idle caption, so IsControlsInSearchingState starts out false.
            SetControlsSearchState(false);
            // Clears the log so the version line is its first entry.
            txtLog.Document.Blocks.Clear();

            // Uses the ClickOnce deployment version when the application was network-deployed, and
            // the assembly version otherwise. The result goes both to the log and to the title
            // bar.
            var version = System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed
                ? System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion
                : typeof(MainWindow).Assembly.GetName().Version;
            LogMessage(string.Format("Версия программы: {0}", version));
            Title += " v." + version;

            // One menu instance is reused for every tree node. TvDevices_OnMouseRightButtonUp
            // chooses which items are visible and attaches the menu to the clicked node.
            _contextMenu = new ContextMenu();

            this._miSearch = new MenuItem();
            this._miSearch.Click += MiSearchClick;
            this._contextMenu.Items.Add(this._miSearch);
            this._miToggleDevice = new MenuItem();
            this._miToggleDevice.Click += MiToggleDeviceClick;
            this._contextMenu.Items.Add(this._miToggleDevice);
            this._miReloadConfigFromDevice = new MenuItem();
            this._miReloadConfigFromDevice.Click += MiReloadConfigFromDeviceOnClick;
            this._miReloadConfigFromDevice.Header = "Перезагрузить конф-ю с устройства";
            this._miReloadConfigFromDevice.ToolTip = "Перезагрузить конфигурацию с устройства";
            this._contextMenu.Items.Add(this._miReloadConfigFromDevice);
            // Reads the device from the reload item's DataContext, which the right-click handler
            // sets to the same TcpDeviceViewModel as the arming item. The channel is the device's
            // grandparent. The command does nothing unless both casts succeed.
            this._sendCommandArm = new RelayCommand(param =>
            {
                var device = this._miReloadConfigFromDevice.DataContext as TcpDeviceViewModel;
                var channel = device?.Parent.Parent as ChannelViewModel;
                if (channel == null)
                    return;
                var section = (SectionInfoViewModel)param;
                // Section number 0 is ignored. SectionInfo.AllSectionsNum selects the full-arm
                // command and any other number selects arming that one section. For example,
                // SectionNum 2 sends ArmSection with 2, while a section equal to AllSectionsNum
                // sends ArmFull with that number cast to ushort.
                if (section.SectionNum == 0)
                    return;

                _presenter.SendCommandOnDevice(channel.Channel, device,
                    section.SectionNum != SectionInfo.AllSectionsNum ? GuardV2CommandsParams.GuardCommands.ArmSection : GuardV2CommandsParams.GuardCommands.ArmFull,
                    (ushort)section.SectionNum);
            });
            // Mirror of the arm command: it uses the same device and channel lookup and the same
            // section-0 rule, but sends the disarm commands.
            this._sendCommandDisarm = new RelayCommand(param =>
            {
                var device = this._miReloadConfigFromDevice.DataContext as TcpDeviceViewModel;
                var channel = device?.Parent.Parent as ChannelViewModel;
                if (channel == null)
                    return;
                var section = (SectionInfoViewModel)param;
                if (section.SectionNum == 0)
                    return;

                _presenter.SendCommandOnDevice(channel.Channel, device,
                    section.SectionNum != SectionInfo.AllSectionsNum ? GuardV2CommandsParams.GuardCommands.DisarmSection : GuardV2CommandsParams.GuardCommands.DisarmFull,
                    (ushort)section.SectionNum);
            });
            // The submenu entries are generated from the device's sections by InitArmingMenu. Only
            // the header is fixed here.
            this._miSendCommandArming = new MenuItem
            {
                Header = "Поставить под охрану",
            };
            InitArmingMenu();
            this._miSendCommandDisarming = new MenuItem
            {
                Header = "Снять с охраны",
            };
            InitDisarmingMenu();
            this._contextMenu.Items.Add(this._miSendCommandArming);
            this._contextMenu.Items.Add(this._miSendCommandDisarming);
        }

#pragma warning disable S1643
        /// <summary>
        /// Builds the arming submenu in code. ItemsSource is bound to Sections on the item's
        /// DataContext, so the submenu fills only once the right-click handler assigns a device to
        /// that DataContext.
        /// </summary>
        private void InitArmingMenu()
        {
            this._miSendCommandArming.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
            // Item template: a horizontal panel with a 15 by 15 two-colour icon followed by the
            // section name.
            var fePanel = new FrameworkElementFactory(typeof(StackPanel));
            fePanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var feGrid = new FrameworkElementFactory(typeof(Grid));
            // The two right triangles share the edge from (15,0) to (0,15) and so split the square
            // along its diagonal. SectionBrush1 paints the upper-left half and SectionBrush2 the
            // lower-right half. Stroke and fill use the same brush, so the outline does not show
            // as a border in a different colour.
            var fePolygon1 = new FrameworkElementFactory(typeof(Polygon));
            fePolygon1.SetValue(Polygon.PointsProperty,
                new PointCollection { new Point(0, 0), new Point(15, 0), new Point(0, 15) });
            fePolygon1.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            fePolygon1.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fePolygon1.SetBinding(Shape.StrokeProperty, new Binding("SectionBrush1"));
            fePolygon1.SetBinding(Shape.FillProperty, new Binding("SectionBrush1"));
            var fePolygon2 = new FrameworkElementFactory(typeof(Polygon));
            fePolygon2.SetValue(Polygon.PointsProperty,
                new PointCollection { new Point(0, 15), new Point(15, 0), new Point(15, 15) });
            fePolygon2.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            fePolygon2.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fePolygon2.SetBinding(Shape.StrokeProperty, new Binding("SectionBrush2"));
            fePolygon2.SetBinding(Shape.FillProperty, new Binding("SectionBrush2"));
            feGrid.AppendChild(fePolygon1);
            feGrid.AppendChild(fePolygon2);
            fePanel.AppendChild(feGrid);
            var feItemContent = new FrameworkElementFactory(typeof(TextBlock));
            feItemContent.SetBinding(TextBlock.TextProperty, new Binding("SectionName"));
            feItemContent.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            feItemContent.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            feItemContent.SetValue(MarginProperty, new Thickness(3, 1, 0, 1));
            fePanel.AppendChild(feItemContent);
            var dataTemplate = new DataTemplate() { VisualTree = fePanel };
            this._miSendCommandArming.ItemTemplate = dataTemplate;
            // Each generated MenuItem gets the arm command, and its CommandParameter is bound to
            // "." (the section item itself), which the command casts to SectionInfoViewModel.
            this._miSendCommandArming.ItemContainerStyle = new Style(typeof(MenuItem))
            {
                Setters =
                        {
                            new Setter(MenuItem.CommandProperty, this._sendCommandArm),
                            new Setter(MenuItem.CommandParameterProperty, new Binding(".")),
                        }
            };
        }

        /// <summary>
        /// Same construction as InitArmingMenu, but the items use the disarm command and the name
        /// text has no extra margin.
        /// </summary>
        private void InitDisarmingMenu()
        {
            this._miSendCommandDisarming.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
            var fePanel = new FrameworkElementFactory(typeof(StackPanel));
            fePanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var feGrid = new FrameworkElementFactory(typeof(Grid));
            var fePolygon1 = new FrameworkElementFactory(typeof(Polygon));
            fePolygon1.SetValue(Polygon.PointsProperty, new PointCollection { new Point(0, 0), new Point(15, 0), new Point(0, 15) });
            fePolygon1.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            fePolygon1.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fePolygon1.SetBinding(Shape.StrokeProperty, new Binding("SectionBrush1"));
            fePolygon1.SetBinding(Shape.FillProperty, new Binding("SectionBrush1"));
            var fePolygon2 = new FrameworkElementFactory(typeof(Polygon));
            fePolygon2.SetValue(Polygon.PointsProperty, new PointCollection { new Point(0, 15), new Point(15, 0), new Point(15, 15) });
            fePolygon2.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            fePolygon2.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fePolygon2.SetBinding(Shape.StrokeProperty, new Binding("SectionBrush2"));
            fePolygon2.SetBinding(Shape.FillProperty, new Binding("SectionBrush2"));
            feGrid.AppendChild(fePolygon1);
            feGrid.AppendChild(fePolygon2);
            fePanel.AppendChild(feGrid);
            var feItemContent = new FrameworkElementFactory(typeof(TextBlock));
            feItemContent.SetBinding(TextBlock.TextProperty, new Binding("SectionName"));
            feItemContent.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            feItemContent.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            fePanel.AppendChild(feItemContent);
            var dataTemplate = new DataTemplate() { VisualTree = fePanel };
            this._miSendCommandDisarming.ItemTemplate = dataTemplate;
            this._miSendCommandDisarming.ItemContainerStyle = new Style(typeof(MenuItem))
            {
                Setters =
                        {
                            new Setter(MenuItem.CommandProperty, this._sendCommandDisarm),
                            new Setter(MenuItem.CommandParameterProperty, new Binding(".")),
                        }
            };
        }
#pragma warning restore S1643


        /// <summary>
        /// Hands the tree's view model to the tree control.
        /// </summary>
        public void Bind(ChannelTreeViewModel viewModel)
        {
            tvDevices.Bind(viewModel);
        }

        /// <summary>
        /// Acts only while a configuration control is shown. It asks the presenter to toggle the
        /// connected device and then removes the control. If ToggleDevice throws, the control stays
        /// in place.
        /// </summary>
        public void TryDisconnectDevice()
        {
            if (_connectedControl == null)
                return;
            _presenter.ToggleDevice(_connectedDevice);
            HideConfigControl();
        }

        /// <summary>
        /// Both branches reset the progress bar. The caption is what actually switches the state,
        /// and the options button is disabled for the length of a search. Only the start of a
        /// search is logged here; HandleSearchComplete logs the end.
        /// </summary>
        private void SetControlsSearchState(bool searching)
        {
            if (searching)
            {
                pbSearch.Value = 0;
                txtBtnFindDevicesCaption.Text = "Прервать";
                btnEditOptions.IsEnabled = false;
                LogMessage("Поиск запущен.");
            }
            else
            {
                pbSearch.Value = 0;
                txtBtnFindDevicesCaption.Text = SSearch;
                btnEditOptions.IsEnabled = true;
            }

        }

        private void BtnEditOptionsClick(object sender, RoutedEventArgs e)
        {
            _presenter.EditOptions();
        }

        /// <summary>
        /// The same button either cancels a running search or starts one on all channels. Clearing
        /// _searchingChannelViewModel first makes sure the first progress report logs its channel.
        /// </summary>
        private void BtnToggleSearchClick(object sender, RoutedEventArgs e)
        {
            if (IsControlsInSearchingState)
                _presenter.CancelSearch();
            else
            {
                _searchingChannelViewModel = null;
                _presenter.FindDevicesOnAllChannels();
            }
        }

        /// <summary>
        /// Context-menu version of the search toggle. It starts a search on the channel stored in
        /// the menu item's DataContext, or cancels the search if one is running.
        /// </summary>
        private void MiSearchClick(object sender, RoutedEventArgs e)
        {
            ChannelViewModel channelViewModel = this._miSearch.DataContext as ChannelViewModel;
            if (IsControlsInSearchingState)
            {
                this._presenter.CancelSearch();
            }
            else
            {
                this._searchingChannelViewModel = null;
                this._presenter.FindDevices(channelViewModel);
            }
        }

        private void MiToggleDeviceClick(object sender, RoutedEventArgs e)
        {
            DeviceViewModel deviceViewModel = this._miToggleDevice.DataContext as DeviceViewModel;
            ToggleDevice(deviceViewModel);
        }

        /// <summary>
        /// Works only for a TcpDeviceViewModel whose grandparent is a ChannelViewModel; in any
        /// other case nothing is sent.
        /// </summary>
        private void MiReloadConfigFromDeviceOnClick(object sender, RoutedEventArgs e)
        {
            var device = this._miReloadConfigFromDevice.DataContext as TcpDeviceViewModel;
            var channel = device?.Parent.Parent as ChannelViewModel;
            if (channel == null)
                return;
            _presenter.ReloadConfigFromDevice(channel.Channel, device);
        }

        /// <summary>
        /// Sends a full arm or full disarm command with section number 0 directly, without going
        /// through the section submenus.
        /// </summary>
        private void MiSendCommandFullArmOnDeviceOnClick(object sender, RoutedEventArgs e)
        {
            var device = this._miReloadConfigFromDevice.DataContext as TcpDeviceViewModel;
            var channel = device?.Parent.Parent as ChannelViewModel;
            if (channel == null)
                return;
            _presenter.SendCommandOnDevice(channel.Channel, device, GuardV2CommandsParams.GuardCommands.ArmFull, 0);
        }

        private void MiSendCommandFullDisarmOnDeviceOnClick(object sender, RoutedEventArgs e)
        {
            var device = this._miReloadConfigFromDevice.DataContext as TcpDeviceViewModel;
            var channel = device?.Parent.Parent as ChannelViewModel;
            if (channel == null)
                return;
            _presenter.SendCommandOnDevice(channel.Channel, device, GuardV2CommandsParams.GuardCommands.DisarmFull, 0);
        }

        /// <summary>
        /// If a search is running, it is cancelled and the dispatcher is pumped until the caption
        /// returns to idle. Only SetControlsSearchState(false) changes the caption, for example
        /// through HandleSearchComplete, and the loop keeps pumping until that happens.
        /// </summary>
        private void ToggleDevice(DeviceViewModel deviceTreeViewModel)
        {
            if (IsControlsInSearchingState)
            {
                _presenter.CancelSearch();
                while (IsControlsInSearchingState)
                    DoEvents();
            }

            // For an AccessViolationException the user sees the exception's own message; any other
            // exception shows generic text. Both cases are logged together with the exception.
            try
            {
                _presenter.ToggleDevice(deviceTreeViewModel);
            }
            catch (AccessViolationException ex)
            {
                _log.Error("Ошибка подключения к устройству. " + ex.Message, ex);
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                _log.Error("Ошибка подключения к устройству. " + ex.Message, ex);
                MessageBox.Show(this, "Ошибка подключения к устройству.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExitMenuItemClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Finds the directory of the first log4net FileAppender and opens it with Process.Start,
        /// which the shell opens as a folder. If there is no file appender, nothing happens.
        /// </summary>
        private void LogsMenuItemClick(object sender, RoutedEventArgs e)
        {
            var logDir = log4net.LogManager.GetRepository().GetAppenders().Where(a => a is log4net.Appender.FileAppender)
                .Cast<log4net.Appender.FileAppender>()
                .Select(fa => System.IO.Path.GetDirectoryName(fa.File)).FirstOrDefault();
            if (logDir != null)
                Process.Start(logDir);
        }

        /// <summary>
        /// Each message becomes its own paragraph with a time prefix, and the log scrolls so the
        /// newest line stays visible.
        /// </summary>
        public void LogMessage(string message)
        {
            var inline = GetLogInline(message);
            txtLog.Document.Blocks.Add(new Paragraph(inline));
            txtLog.ScrollToEnd();
        }

        /// <summary>
        /// Same as the overload above, except that the text is drawn in the given colour.
        /// </summary>
        public void LogMessage(string message, Color color)
        {
            var inline = GetLogInline(message);
            inline.Foreground = new SolidColorBrush(color);
            txtLog.Document.Blocks.Add(new Paragraph(inline));
            txtLog.ScrollToEnd();
        }

        /// <summary>
        /// Prefixes the text with the local time as HH:mm:ss, for example "14:05:09 text".
        /// </summary>
        private static Run GetLogInline(string text)
        {
            return new Run(string.Format("{0:HH:mm:ss} {1}", DateTime.Now, text));
        }

        /// <summary>
        /// Runs a nested dispatcher frame until a callback queued at Background priority sets
        /// Continue to false. Because Background is below input and render priority, one call
        /// processes the pending higher-priority work before returning.
        /// </summary>
        private void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher?.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(arg =>
            {
                var f = arg as DispatcherFrame;
                if (f != null) f.Continue = false;
            }), frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Restores the saved placement once the window handle exists but before the window is
        /// displayed.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _presenter.RestoreWindowPlacement();
        }

        /// <summary>
        /// The base call raises Closing, and the placement is saved after it whether or not a
        /// handler cancelled the close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            _presenter.SaveWindowPlacement();
        }

        /// <summary>
        /// Disconnects the connected device before the window closes. If _connectedDevice is still
        /// set after the toggle, the close is cancelled and the window stays open.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (_connectedDevice != null)
                _presenter.ToggleDevice(_connectedDevice);
            if (_connectedDevice != null)
                e.Cancel = true;
        }

        public void SetPresenter(MainPresenter presenter)
        {
            _presenter = presenter;
        }

        /// <summary>
        /// Hides any previous control first, so the panel holds at most one configuration control.
        /// deviceViewModel must not be null because its Name is logged.
        /// </summary>
        public void ShowConfigControl(UIElement control, DeviceViewModel deviceViewModel)
        {
            HideConfigControl();
            configControl.Children.Add(control);
            control.Visibility = Visibility.Visible;
            _connectedControl = control;
            _connectedDevice = deviceViewModel;
            LogMessage(string.Format("Устройство {0} подключено.", _connectedDevice.Name));
        }

        /// <summary>
        /// The finally block clears both fields even if removing the control or logging throws, so
        /// the fields never refer to a control that was removed.
        /// </summary>
        public void HideConfigControl()
        {
            if (_connectedControl == null)
                return;
            try
            {
                _connectedControl.Visibility = Visibility.Collapsed;
                configControl.Children.Remove(_connectedControl);
                LogMessage(string.Format("Устройство {0} отключено.", _connectedDevice.Name));
            }
            finally
            {
                _connectedControl = null;
                _connectedDevice = null;
            }
        }

        /// <summary>
        /// The first progress report switches the window into the searching state, which also logs
        /// the start. A line is logged only when the channel changes: reports for channel A at 10%,
        /// A at 40% and B at 60% produce two channel lines.
        /// </summary>
        public void ShowProgress(int progressPercentage, ChannelViewModel channelViewModel)
        {
            if (!IsControlsInSearchingState)
                SetControlsSearchState(true);
            pbSearch.Value = progressPercentage;
            if (channelViewModel == _searchingChannelViewModel)
                return;
            _searchingChannelViewModel = channelViewModel;
            LogMessage(string.Format("Поиск на канале {0}...", channelViewModel.Name));
        }

        /// <summary>
        /// True whenever the caption differs from SSearch. SetControlsSearchState(true) writes the
        /// abort caption, so the property then returns true.
        /// </summary>
        private bool IsControlsInSearchingState
        {
            get { return txtBtnFindDevicesCaption.Text != SSearch; }
        }

        /// <summary>
        /// Maps the result to a log line in the default window text colour, or red for Error. Error
        /// requires a non-empty message. An Error without a message, or an unknown result value,
        /// throws ArgumentException before the state is reset, so the window stays in the searching
        /// state. Otherwise the window returns to idle and the channel tracker is cleared.
        /// </summary>
        public void HandleSearchComplete(SearchResult searchResult, string message)
        {
            string text;
            var color = SystemColors.WindowTextColor;
            switch (searchResult)
            {
                case SearchResult.Done:
                    text = "Поиск закончен.";
                    break;
                case SearchResult.Canceled:
                    text = "Поиск прерван.";
                    break;
                case SearchResult.Error:
                    if (string.IsNullOrEmpty(message))
                        throw new ArgumentException("message");
                    text = string.Format("Ошибка поиска: {0}.", message);
                    color = Colors.Red;
                    break;
                default:
                    throw new ArgumentException("searchResult");
            }

            LogMessage(text, color);
            SetControlsSearchState(false);
            _searchingChannelViewModel = null;
        }

        /// <summary>
        /// Chooses a reaction by exception type. Cancellation gives an information box. A device
        /// restart either waits for the device to reappear or shows an information box.
        /// CloseViewException adds only a log line. Anything else, including null, is reported as a
        /// lost connection.
        /// </summary>
        public void ShowDeviceDisconnectedMessage(DeviceViewModel deviceViewModel, Exception exception)
        {
            string title;
            string message, logMessage;
            MessageBoxImage image;

            if (exception is OperationCanceledException)
            {
                title = "Информация";
                message = "Устройство отключено. " + exception.Message;
                logMessage = message;
                image = MessageBoxImage.Information;
            }
            else if (exception is RestartDeviceException)
            {
                LogMessage("Устройство отключено. ");
                // The device's channel is its parent, or its grandparent when the device sits
                // under a transmitter.
                var cvm = deviceViewModel.Parent is TransmitterViewModel tvm ? (ChannelViewModel)tvm.Parent : (ChannelViewModel)deviceViewModel.Parent;
                // On channels other than TcpServer, it shows a wait control and asks the presenter
                // to find the restarted device. The callback is marshalled back to the UI thread.
                // A null result means the wait timed out; otherwise the device is added to the
                // tree and connected again. The early return skips the message box.
                if (cvm.ChannelType != ChannelType.TcpServer)
                {
                    configControl.Children.Add(new WaitRestartDeviceControl());
                    _presenter.FindDevice(cvm, deviceViewModel.DeviceInfo,
                        (e) => Dispatcher?.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            if (e == null)
                            {
                                configControl.Children.Clear();
                                LogMessage("Время ожидания перезагрузки прибора истекло");
                                return;
                            }

                            DeviceViewModel dev = _presenter.AddDevice(e);
                            configControl.Children.Clear();
                            _presenter.ToggleDevice(dev);
                        })));
                    return;
                }
                // On TcpServer channels it only reports that the device is updating.
                title = "Информация";
                message = "Устройство обновляется. Пожалуйста, подождите.";
                logMessage = message;
                image = MessageBoxImage.Information;
            }
            else if (exception is CloseViewException)
            {
                // The close of the view is recorded with one log line only, with no message box
                // and no log4net entry.
                LogMessage("Устройство отключено.");
                return;
            }
            else
            {
                // The user sees the exception's Message, while the log4net entry gets the full
                // exception text.
                title = "Ошибка";
                message = "Потеряна связь с устройством " + deviceViewModel.Name + ".";
                logMessage = message;
                image = MessageBoxImage.Error;
                if (exception != null)
                {
                    message = message + "\nОшибка: " + exception.Message;
                    logMessage = logMessage + "\n" + exception;
                }
            }

            // Shared tail for the remaining cases: a log4net error entry (also for the information
            // cases), a red log line, a modal box, and a redraw of the configuration panel.
            _log.Error(logMessage);
            LogMessage(message, Colors.Red);
            MessageBox.Show(this, message, title, MessageBoxButton.OK, image);
            configControl.InvalidateVisual();
        }

        public Window GetWindow()
        {
            return this;
        }

        /// <summary>
        /// Reacts to Enter only when the sender is exactly a ChannelTreeControl, and toggles the
        /// selected item as a device.
        /// </summary>
        private void TvDevices_OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender.GetType() == typeof(ChannelTreeControl))
                ToggleDevice(tvDevices.SelectedItem as DeviceViewModel);
        }

        private void TvDevices_OnMouseDoubleClickOnItem(object sender, MouseButtonEventArgs e)
        {
            // событие приходит и от каждого родительского узла: действует только узел под мышью
            if (ItemsControl.ContainerFromElement(null, (DependencyObject)e.OriginalSource) != sender)
                return;
            // Checks the selected item in this order: a channel starts or cancels a search, a
            // transmitter expands or collapses, and a device is toggled. Setting Handled stops
            // further processing of the click; other item types are left unhandled.
            ChannelViewModel channelViewModel = tvDevices.SelectedItem as ChannelViewModel;
            if (channelViewModel != null)
            {
                e.Handled = true;
                if (IsControlsInSearchingState)
                    _presenter.CancelSearch();
                else
                {
                    _searchingChannelViewModel = null;
                    _presenter.FindDevices(channelViewModel);
                }
            }
            else
            {
                TransmitterViewModel transmitterViewModel = tvDevices.SelectedItem as TransmitterViewModel;
                if (transmitterViewModel != null)
                {
                    e.Handled = true;
                    transmitterViewModel.IsExpanded = !transmitterViewModel.IsExpanded;
                }
                else
                {
                    DeviceViewModel deviceViewModel = tvDevices.SelectedItem as DeviceViewModel;
                    if (deviceViewModel != null)
                    {
                        e.Handled = true;
                        ToggleDevice(deviceViewModel);
                    }
                }
            }
        }

        /// <summary>
        /// Clears this node's menu first, so a node that is not under the mouse, or that holds an
        /// unrecognised view model, ends up with no menu. It then resets every item and shows only
        /// the items for the node's type. A sender that is not a TreeViewItem throws.
        /// </summary>
        private void TvDevices_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem element)
            {
                element.ContextMenu = null;
                // событие всплывает через родительские узлы: меню получает только узел под мышью
                if (ItemsControl.ContainerFromElement(null, (DependencyObject)e.OriginalSource) != element)
                    return;
                this._miToggleDevice.DataContext = null;
                this._miReloadConfigFromDevice.DataContext = null;
                this._miSearch.DataContext = null;
                this._miSendCommandArming.DataContext = null;
                this._miToggleDevice.Visibility = Visibility.Collapsed;
                this._miReloadConfigFromDevice.Visibility = Visibility.Collapsed;
                this._miSearch.Visibility = Visibility.Collapsed;
                this._miSendCommandArming.Visibility = Visibility.Collapsed;
                this._miSendCommandDisarming.Visibility = Visibility.Collapsed;
                object dataContext = element.DataContext;
                // A channel node shows only the search item, whose header reads as a stop command
                // while a search runs.
                if (dataContext is ChannelViewModel channel)
                {
                    this._miSearch.Visibility = Visibility.Visible;
                    this._miSearch.DataContext = channel;
                    this._miSearch.Header = IsControlsInSearchingState ? "Остановить поиск" : SSearch;
                    this._miToggleDevice.Header = "Подключить";
                    element.ContextMenu = _contextMenu;
                }
                else if (dataContext is RsDeviceViewModel rsDeviceViewModel)
                {
                    this._miReloadConfigFromDevice.Visibility = Visibility.Collapsed;
                    this._miToggleDevice.Visibility = Visibility.Visible;
                    this._miToggleDevice.DataContext = rsDeviceViewModel;
                    this._miToggleDevice.Header = rsDeviceViewModel.IsConnected ? "Отключить" : "Подключить";
                    element.ContextMenu = _contextMenu;
                }
                else if (dataContext is TcpDeviceViewModel tcpDeviceViewModel)
                {
                    // Only GuardV4, GuardV5, GuardV6 and GuardV141 devices get the arm and disarm
                    // submenus, which list the device's sections through their DataContext.
                    if (tcpDeviceViewModel.DeviceInfo.Type == DevicesTypes.GuardV4 ||
                        tcpDeviceViewModel.DeviceInfo.Type == DevicesTypes.GuardV5 ||
                        tcpDeviceViewModel.DeviceInfo.Type == DevicesTypes.GuardV6)
                    {
                        this._miSendCommandArming.Visibility = Visibility.Visible;
                        this._miSendCommandArming.DataContext = tcpDeviceViewModel;
                        this._miSendCommandDisarming.Visibility = Visibility.Visible;
                        this._miSendCommandDisarming.DataContext = tcpDeviceViewModel;

                    }
                    else if (tcpDeviceViewModel.DeviceInfo.Type == DevicesTypes.GuardV141)
                    {
                        this._miSendCommandDisarming.Visibility = Visibility.Visible;
                        this._miSendCommandDisarming.DataContext = tcpDeviceViewModel;
                        this._miSendCommandArming.Visibility = Visibility.Visible;
                        this._miSendCommandArming.DataContext = tcpDeviceViewModel;
                    }

                    // Every TCP device gets the reload and toggle items. The reload item's
                    // DataContext also supplies the device to the arm and disarm commands.
                    this._miReloadConfigFromDevice.Visibility = Visibility.Visible;
                    this._miReloadConfigFromDevice.DataContext = tcpDeviceViewModel;
                    this._miToggleDevice.Visibility = Visibility.Visible;
                    this._miToggleDevice.DataContext = tcpDeviceViewModel;
                    this._miToggleDevice.Header = tcpDeviceViewModel.IsConnected ? "Отключить" : "Подключить";
                    element.ContextMenu = _contextMenu;
                }
            }
            else
            {
                throw new Exception();
            }

        }

        /// <summary>
        /// Priority: a break alarm gives yellow, any other non-Normal alarm gives red, and
        /// otherwise the arming state picks the colour. An unknown arming state throws
        /// ArgumentOutOfRangeException. For example, a Normal alarm with Armed2 gives LimeGreen.
        /// </summary>
        private Brush GetSectionBackBrush(SectionInfo s)
        {
            if (s.AlarmState == SectionInfo.SectionAlarmState.BreakAlarm)
                return new SolidColorBrush(Colors.Yellow);
            if (s.AlarmState != SectionInfo.SectionAlarmState.Normal)
                return new SolidColorBrush(Colors.Red);
            switch (s.ArmingState)
            {
                case SectionInfo.SectionArmingState.Disarmed:
                    return new SolidColorBrush(Colors.LightGray);
                case SectionInfo.SectionArmingState.Armed1:
                    return new SolidColorBrush(Colors.DodgerBlue);
                case SectionInfo.SectionArmingState.Armed2:
                    return new SolidColorBrush(Colors.LimeGreen);
                case SectionInfo.SectionArmingState.Armed1And2:
                    return new SolidColorBrush(Colors.DarkOrange);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Binding converter with the same priority, except that Armed1And2 maps to
        /// MediumSlateBlue. A value that is not a SectionInfo, or an unmatched arming state, gives
        /// Transparent instead of throwing. Each call creates a new brush.
        /// </summary>
        public class SectionInfoToBrushConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                SectionInfo s = value as SectionInfo;
                if (s != null)
                {
                    if (s.AlarmState == SectionInfo.SectionAlarmState.BreakAlarm)
                        return new SolidColorBrush(Colors.Yellow);
                    if (s.AlarmState != SectionInfo.SectionAlarmState.Normal)
                        return new SolidColorBrush(Colors.Red);
                    switch (s.ArmingState)
                    {
                        case SectionInfo.SectionArmingState.Disarmed:
                            return new SolidColorBrush(Colors.LightGray);
                        case SectionInfo.SectionArmingState.Armed1:
                            return new SolidColorBrush(Colors.DodgerBlue);
                        case SectionInfo.SectionArmingState.Armed2:
                            return new SolidColorBrush(Colors.LimeGreen);
                        case SectionInfo.SectionArmingState.Armed1And2:
                            return new SolidColorBrush(Colors.MediumSlateBlue);
                    }
                }

                return new SolidColorBrush(Colors.Transparent);
            }

            /// <summary>
            /// Only one-way conversion is supported; converting back always throws
            /// NotImplementedException.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
    }
}
