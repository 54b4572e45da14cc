/*
 * Starts the configurator and keeps its communication channels in step with the user's options. A
 * splash window runs on its own STA thread while the main thread may check for a newer
 * network-deployed build, download it and restart. Each update callback ends by signalling
 * _waiter, which the startup task polls. Startup then builds the main window and presenter, loads
 * options, plugin settings and MEF plugins, and creates the remote server, RS-485, direct TCP and
 * WiFi channels in ChannelsRepository. Channels are rebuilt whenever options are edited, and
 * remote channel events keep the device tree in sync with what the server reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Mitano.Enums.Devices;
using log4net;
using log4net.Config;
using Modbus.IO;
using Telmevio.Mitano.Configuration.DataAccess;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Service.ComPortWorker;
using Telmevio.Mitano.Configuration.View;
using Telmevio.Mitano.Configuration.ViewModel;
using TcpServerConnection;
using MessageBox = System.Windows.MessageBox;

namespace Telmevio.Mitano.Configuration
{
    public partial class App : System.Windows.Application, IApplicationController, IHost
    {
        /// <summary>
        /// log4net logger for the application's own messages; plugins get theirs through GetLogger.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(App));
        private const string PluginsDir = "Plugins";
        private IConfigService _service;
        private CompositionContainer _container;
        private PluginUserSettingsPersister _pluginUserSettingsPersister;
        /// <summary>
        /// True until OnStartup has finished; while true, unhandled dispatcher exceptions are
        /// marked handled without a message box, because startup's own catch reports its failures.
        /// </summary>
        private bool _isStartingUp;
        /// <summary>
        /// Thread that owns the splash window and runs its own dispatcher loop.
        /// </summary>
        private Thread _splashScreenThread;
        /// <summary>
        /// Set only when a downloaded update completed; OnStartup reads it after the wait and
        /// restarts the application.
        /// </summary>
        private bool _needRestart;
        /// <summary>
        /// Signalled by each path that ends the update flow (error, already current, declined,
        /// download finished) so the waiting task in OnStartup can continue; being auto-reset, one
        /// signal releases one wait.
        /// </summary>
        private readonly AutoResetEvent _waiter = new AutoResetEvent(false);
        /// <summary>
        /// True while the update manifest is still awaited; the 5-second timeout in OnStartup
        /// applies only while this is set, so a user prompt or a long download is not cut off.
        /// </summary>
        private bool _updateChecking;
        private MainPresenter _mainPresenter;
        /// <summary>
        /// Set by the splash thread once its window exists; OnStartup spins on it so
        /// SplashScreenHelper calls always have a window to target.
        /// </summary>
        private bool _splashInitialized;
        /// <summary>
        /// Gates ChannelOnDevicesListChanged: it stays false until the initial device search on the
        /// server channel has run, so list updates arriving earlier are ignored.
        /// </summary>
        private bool _remoteDevicesLoaded;
        /// <summary>
        /// Kept in a field because the manifest callback continues the download on the same manager
        /// instance.
        /// </summary>
        private InPlaceHostingManager iphm;

        /// <summary>
        /// Filled by MEF with every IConfigExtension export found in the catalog when
        /// LoadExtensions composes this object.
        /// </summary>
        [ImportMany(typeof(IConfigExtension))]
        private readonly IList<IConfigExtension> _configurators = new List<IConfigExtension>();

        public App()
        {
            // Explicit shutdown keeps the process alive while only the splash or message boxes are
            // open; it switches to main-window-close at the end of a successful startup.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _isStartingUp = true;

            // Web requests go without the default proxy, and the per-host connection limit is
            // lifted.
            WebRequest.DefaultWebProxy = null;
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            // The splash gets its own dispatcher via Dispatcher.Run so it keeps repainting while
            // the main thread is busy with update checks and channel set-up.
            _splashScreenThread = new Thread(() =>
            {
                SplashScreenHelper.SplashScreen = new SplashScreenWindow();
                this._splashInitialized = true;
                SplashScreenHelper.Show();
                Dispatcher.Run();
            });
            // WPF windows require an STA thread; as a background thread it cannot keep the process
            // alive on exit.
            _splashScreenThread.SetApartmentState(ApartmentState.STA);
            _splashScreenThread.IsBackground = true;
            _splashScreenThread.Start();

            // Configures log4net from the application configuration file.
            XmlConfigurator.Configure();
        }

        /// <summary>
        /// Forwards to the main view synchronously through the application dispatcher, so it can be
        /// called from any thread; before the main window exists messages are dropped.
        /// </summary>
        public void LogMessage(string message)
        {
            if (MainWindow == null)
                return;
            Dispatcher?.Invoke(new Action(() => ((IMainView)MainWindow).LogMessage(message)));
        }

        /// <summary>
        /// Unlike the overload above this calls the view directly, so the caller must already be on
        /// the UI thread.
        /// </summary>
        public void LogMessage(string message, Color color)
        {
            if (MainWindow == null)
                return;
            ((IMainView) MainWindow).LogMessage(message, color);
        }

        public Options Options { get; private set; }

        public IList<IConfigExtension> Configurators => _configurators;

        public ChannelTreeViewModel ChannelTreeViewModel { get; private set; }

        /// <summary>
        /// The dialog edits a shallow clone, so Options changes only when the view model invokes
        /// the callback, which also rebuilds all channels; options are written to storage only when
        /// the dialog returns true.
        /// </summary>
        public void EditOptions()
        {
            if (new OptionsView(new OptionsViewModel(Options.ShallowClone(), async (o) =>
            {
                Options = o;
                await ReinitChannels();
            })) { Owner = MainWindow }.ShowDialog() ?? false)
                OptionsPersister.Save(Options);
        }

        /// <summary>
        /// Backed by the persister created in OnStartup, so it is null until startup has reached
        /// that step.
        /// </summary>
        public ISettings Settings => _pluginUserSettingsPersister;

        public event EventHandler OnSettingsChanged;

        /// <summary>
        /// Each call wraps a log4net logger for the given type in a new LogDecorator.
        /// </summary>
        public  IMyLog GetLogger(Type type)
        {
            return new LogDecorator(LogManager.GetLogger(type));
        }

        /// <summary>
        /// Creates the in-place hosting manager for the deployment manifest and requests it
        /// asynchronously; on a bad URI or unsupported platform it shows a message and returns
        /// without signalling _waiter, so OnStartup's wait ends through its 5-second timeout.
        /// </summary>
        public void InstallApplication(Uri deploymentUri)
        {
            try
            {
                iphm = new System.Deployment.Application.InPlaceHostingManager(deploymentUri, false);
            }
            catch (UriFormatException uriEx)
            {
                MessageBox.Show("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + uriEx.Message);
                return;
            }
            catch (PlatformNotSupportedException platformEx)
            {
                MessageBox.Show("Cannot install the application: This program requires Windows XP or higher. Error: " + platformEx.Message);
                return;
            }
            catch (ArgumentException argumentEx)
            {
                MessageBox.Show("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + argumentEx.Message);
                return;
            }
            // Subscribed before GetManifestAsync starts so the completion cannot be missed.
            iphm.GetManifestCompleted += new EventHandler<System.Deployment.Application.GetManifestCompletedEventArgs>(iphm_GetManifestCompleted);
            iphm.GetManifestAsync();
        }

        void iphm_GetManifestCompleted(object sender, System.Deployment.Application.GetManifestCompletedEventArgs e)
        { 
            // A manifest download error ends the update flow and startup continues with the
            // installed version.
            if (e.Error != null)
            {
                _waiter.Set();
                LogMessage("Could not download manifest. Error: " + e.Error.Message);
                return;
            }
            // Once the manifest has arrived the timeout no longer applies, leaving time for the
            // prompt and the download.
            _updateChecking = false;
            if ((ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.CurrentVersion : typeof(MainWindow).Assembly.GetName().Version) >= e.Version)
            {
                _waiter.Set();
                return;
            }
            try
            {
                // Checks that the new build's requirements can be met; passing true also grants it
                // trust, and any failure ends the update flow.
                iphm.AssertApplicationRequirements(true);
            }
            catch (Exception ex)
            {
                _waiter.Set();
                LogMessage("An error occurred while verifying the application. Error: " + ex.Message);
                return;
            }

            // The question is shown on the splash thread, owned by the splash window; the result
            // comes back as an object and so is type-checked before comparison.
            var result = SplashScreenHelper.Invoke(() => MessageBox.Show(SplashScreenHelper.SplashScreen, $"Доступно обновление {e.Version}. Загрузить сейчас?", "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Question));
            if ((result is MessageBoxResult) && ((MessageBoxResult)result == MessageBoxResult.Yes))
            {
                try
                {
                    iphm.DownloadProgressChanged += iphm_DownloadProgressChanged;
                    iphm.DownloadApplicationCompleted += iphm_DownloadApplicationCompleted;
                    // The progress bar becomes determinate; the maximum of 100 is replaced with
                    // the byte total by the progress handler.
                    SplashScreenHelper.ProgressIsIndeterminate = false;
                    SplashScreenHelper.ProgressMinimum = 0;
                    SplashScreenHelper.ProgressMaximum = 100;
                    SplashScreenHelper.ProgressValue = 0;
                }
                catch (Exception ex)
                {
                    _waiter.Set();
                    SplashScreenHelper.Invoke(() => MessageBox.Show(SplashScreenHelper.SplashScreen, "Ошибка при загрузке обновления. " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
                }
            }
            else
            {
                _waiter.Set();
                return;
            }
            try
            {
                // Completion is reported through iphm_DownloadApplicationCompleted; only a failure
                // to start the download signals the waiter here.
                iphm.DownloadApplicationAsync();
            }
            catch (Exception ex)
            {
                _waiter.Set();
                MessageBox.Show("Cannot initiate download of application. Error: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Ends the download: an error is shown on the splash and startup continues, otherwise the
        /// restart flag is raised.
        /// </summary>
        void iphm_DownloadApplicationCompleted(object sender, System.Deployment.Application.DownloadApplicationCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                SplashScreenHelper.Invoke(() => MessageBox.Show(SplashScreenHelper.SplashScreen, "Произошла ошибка во время обновления. " + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
                _waiter.Set();
                return;
            }
            // The flag is set before signalling so the waiting task sees it once it wakes.
            _needRestart = true;
            _waiter.Set();
        }

        private void iphm_DownloadProgressChanged(object sender, System.Deployment.Application.DownloadProgressChangedEventArgs e)
        {
            // Maximum is reset to the byte total on each report so value and maximum share units,
            // e.g. 3,000,000 of 12,000,000 bytes shows a quarter bar and 25% in the text.
            SplashScreenHelper.ProgressMaximum = e.TotalBytesToDownload;
            SplashScreenHelper.ProgressValue = e.BytesDownloaded;
            SplashScreenHelper.DisplayText = $"Загрузка... ({e.ProgressPercentage}%)";
        }

        /// <summary>
        /// Runs startup in order: wait for the splash, optional update and restart, then window,
        /// presenter, options, plugins, channels and settings watcher; the main window, presenter
        /// and Options must exist before ReinitChannels, which uses all three.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Subscribed first so exceptions during the rest of startup are marked handled.
            DispatcherUnhandledException += DispatcherUnhandledExceptionHandler;
            try
            {
                // Spins until the splash thread has created its window.
                while (!this._splashInitialized)
                {
                    Thread.Sleep(1);
                }

                // если запуск версии из clickonce - обновляем, затем запускаем обновленную версию
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    SplashScreenHelper.DisplayText = "Проверка наличия обновлений";
                    InstallApplication(ApplicationDeployment.CurrentDeployment.UpdateLocation);
                    // Any exception from the wait or the restart is swallowed so update trouble
                    // never prevents starting the installed version.
                    try
                    {
                        _updateChecking = true;
                        // Polls the waiter every millisecond on a pool thread; the timeout fires
                        // only while the manifest is still pending, e.g. 5001 ms without a
                        // manifest ends the wait and startup continues.
                        await Task.Factory.StartNew(() =>
                        {
                            var sw = Stopwatch.StartNew();
                            while (!_waiter.WaitOne(1))
                            {
                                if (_updateChecking && sw.ElapsedMilliseconds > 5*1000)
                                {
                                    sw.Stop();
                                    _waiter.Set();
                                    _updateChecking = false;
                                    return;
                                }
                                Thread.Sleep(1);
                                this.Dispatcher.Invoke(new Action(()=>{})); //байпас для установки прогресса
                            }
                        });
                        // A completed download replaces this run: the splash is hidden and the new
                        // instance is launched.
                        if (_needRestart)
                        {
                            SplashScreenHelper.Hide();
                            Restart();
                            return;
                        }
                    }
                    catch (Exception)
                    {                        
                        // ignored
                    }                                        
                }
                base.OnStartup(e);

                // User settings are upgraded before anything reads them.
                UserSettingsUpgrader.Upgrade();

                // ConfigService receives this object as its host.
                _service = new ConfigService(this);

                MainWindow = new MainWindow();

                _mainPresenter = new MainPresenter((IMainView)MainWindow, _service, this, new WindowPlacement(MainWindow));                
                
                Options = OptionsPersister.Load();
                // Created before LoadExtensions because plugins receive this host, whose Settings
                // property returns it, in Init.
                _pluginUserSettingsPersister = new PluginUserSettingsPersister();

                LoadExtensions();

                // Channels are built before the window is shown so the tree starts populated.
                await ReinitChannels();

                MainWindow.Show();

                Current.MainWindow = MainWindow;
                MainWindow.Activate();

                // Watches the application config file; changes reload settings and raise
                // OnSettingsChanged.
                var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var watcher = new UserSettingsFileWatcher(FileWatcherOnChanged);
                watcher.Watch(configuration.FilePath);
                _log.InfoFormat("App settings: {0}", configuration.FilePath);

                // The per-user settings path is only logged, not watched.
                configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                _log.InfoFormat("User settings: {0}", configuration.FilePath);

                // From here unhandled exceptions are shown and closing the main window ends the
                // application.
                this._isStartingUp = false;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception ex)
            {
                // Any startup failure is logged and shown, and the application exits with code 1.
                ShowException(ex);
                Shutdown(1);
            }
            finally
            {
                // Runs on success and failure alike, so the splash never outlives startup.
                SplashScreenHelper.Hide();
                _splashScreenThread.Abort();
            }
        }

        /// <summary>
        /// Handles a CheckForUpdate result: if the check is no longer pending it only signals;
        /// otherwise it offers the update with its size in whole megabytes by integer division,
        /// e.g. 5,500,000 bytes gives 5371 KB and then 5 MB.
        /// </summary>
        private void CurrentDeploymentOnCheckForUpdateCompleted(object sender,
            System.Deployment.Application.CheckForUpdateCompletedEventArgs e)
        {
            if (!_updateChecking)
            {
                _waiter.Set();
                return;
            }

            _updateChecking = false;

            if (e.Error == null && !e.Cancelled && e.UpdateAvailable)
            {
                var result = SplashScreenHelper.Invoke(() =>
                    MessageBox.Show(SplashScreenHelper.SplashScreen, $"Доступно обновление {e.AvailableVersion}. Загрузить сейчас?({e.UpdateSizeBytes/1024/1024}Мб)", "Обновление",
                        MessageBoxButton.YesNo, MessageBoxImage.Question));
                if ((result is MessageBoxResult) && ((MessageBoxResult)result == MessageBoxResult.Yes))
                {
                    try
                    {
                        // Handlers are attached before UpdateAsync so completion and progress are
                        // not missed.
                        ApplicationDeployment.CurrentDeployment.UpdateCompleted +=
                            CurrentDeploymentOnUpdateCompleted;
                        ApplicationDeployment.CurrentDeployment.UpdateProgressChanged += (o, args) =>
                        {
                            SplashScreenHelper.ProgressValue = args.BytesCompleted;
                            SplashScreenHelper.DisplayText =
                                $"Загрузка... ({args.ProgressPercentage}%)";
                        };
                        SplashScreenHelper.ProgressIsIndeterminate = false;
                        SplashScreenHelper.ProgressMinimum = 0;
                        // Maximum is the update size in bytes, matching BytesCompleted reported by
                        // the progress handler.
                        SplashScreenHelper.ProgressMaximum = e.UpdateSizeBytes;
                        SplashScreenHelper.ProgressValue = 0;
                        ApplicationDeployment.CurrentDeployment.UpdateAsync();
                    }
                    catch (Exception ex)
                    {
                        SplashScreenHelper.Invoke(() =>
                            MessageBox.Show(SplashScreenHelper.SplashScreen, "Ошибка при загрузке обновления. " + ex.Message, "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                }
                else
                {
                    _waiter.Set();
                }
            }
            else
            {
                _waiter.Set();
            }
        }

        /// <summary>
        /// A cancelled update is reported and startup continues; otherwise the restart flag is
        /// raised before signalling.
        /// </summary>
        private void CurrentDeploymentOnUpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                SplashScreenHelper.Invoke(() =>
                    MessageBox.Show(SplashScreenHelper.SplashScreen, "Произошла ошибка во время обновления. " + e.Error.Message, "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error));
                _waiter.Set();
                return;
            }
            _needRestart = true;
            _waiter.Set();
        }

        private void Restart()
        {
            // Launches a new instance through the Windows Forms Application class, then shuts this
            // one down.
            System.Windows.Forms.Application.Restart();
            Current.Shutdown();
        }

        private void FileWatcherOnChanged(object sender, FileSystemEventArgs args)
        {
            // Only content changes matter; created, deleted and renamed events are ignored.
            if (args.ChangeType != WatcherChangeTypes.Changed)
                return;

            // Reload is repeated while it throws IOException, as happens while another process
            // still holds the file; plugins are notified only after a successful reload.
            Retry(() =>
            {
                try
                {
                    global::Telmevio.Mitano.Configuration.Properties.Settings.Default.Reload();
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            });

            OnSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Calls func until it returns true, with no delay and no retry limit.
        /// </summary>
        private static void Retry(Func<bool> func)
        {
            while (!func.Invoke())
            {
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Detaches the handler attached in OnStartup.
            DispatcherUnhandledException -= DispatcherUnhandledExceptionHandler;
            base.OnExit(e);
        }

        private void DispatcherUnhandledExceptionHandler(object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // Every exception reaching here is marked handled so the dispatcher keeps running;
            // during startup it is not shown here.
            if (e.Handled) return;
            e.Handled = true;
            if (this._isStartingUp) return;
            this.ShowException(e.Exception);
        }

        private void ShowException(Exception exception)
        {
            // Logs the full exception as fatal, then shows only its message to the user.
            _log.FatalFormat("Fatal error: {0}\r\n{1}", exception.Message, exception);
            MessageBox.Show("Ошибка: " + exception.Message, "Конфигуратор", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Composes plugins from the executable's own directory, which must exist or an IOException
        /// is thrown. It rejects any two configurators sharing a channel, device and version range,
        /// and only then calls Init on each, so duplicates leave every plugin uninitialized.
        /// </summary>
        private void LoadExtensions()
        {
            var catalog = new AggregateCatalog();
            var loadFromDirectory = Path.Combine(AssemblyDirectory);
            if (!Directory.Exists(loadFromDirectory))
                throw new IOException("Не найдена директория с расширениями для приложения (" + loadFromDirectory + ").");
            var directoryCatalog = new DirectoryCatalog(loadFromDirectory);
            catalog.Catalogs.Add(directoryCatalog);

            _container = new CompositionContainer(catalog);
            var compositionBatch = new CompositionBatch();
            compositionBatch.AddPart(this);
            _container.Compose(compositionBatch);

            // Builds a key "channel,device,begin-end" for every supported channel of every device
            // of every configurator; e.g. two plugins both giving channel Master, device D and
            // versions 1-3 yield "Master,D,1-3" twice and startup fails.
            if (Configurators.SelectMany(configurator => configurator.SupportedDevices, (configurator, device) => new { configurator, device })
                    .SelectMany(a => a.configurator.SupportedChannels[a.device],
                        (a, channel) =>
                            new KeyValuePair<string, string>(
                                channel + "," + a.device + "," + a.configurator.SupportedVersionBegin + "-" +
                                a.configurator.SupportedVersionEnd,
                                a.configurator.GetType().Name))
                    .GroupBy(c => c.Key)
                    .Where(g => g.Count() > 1)
                    .Any())
            {
                throw new InvalidOperationException(
                    "Не может быть более одного конфигуратора для пары Канал/Устройство.");
            }

            foreach (var configurator in Configurators)
            {
                configurator.Init(this);
            }
        }

        private string AssemblyDirectory
        {
            get
            {
                // Location of the assembly file, whose directory is used as the plugin directory.
                var codeBase = Assembly.GetAssembly(typeof(App)).Location;
                return Path.GetDirectoryName(codeBase);
            }
        }

        /// <summary>
        /// Disconnects the current device, then rebuilds every channel from Options and binds a new
        /// tree to the window; the server channel is awaited first, and if it authenticated its
        /// devices are searched and list-change events are enabled.
        /// </summary>
        private async Task ReinitChannels()
        {
            ((MainWindow) MainWindow).TryDisconnectDevice();

            var serverChannel = await InitTcpServerChannel();
            InitRs485Channel();
            InitDirectConnection();
            InitWifiConnection();
            var channels = ChannelsRepository.GetChannels();

            ChannelTreeViewModel = new ChannelTreeViewModel(channels);
            ((MainWindow) MainWindow).Bind(ChannelTreeViewModel);

            if (serverChannel != null)
            {
                // The tree wraps the repository's channels, so the server channel is located by
                // reference.
                var channelViewModel = ChannelTreeViewModel.Channels.First(x => x.Channel == serverChannel);
                _mainPresenter.FindDevices(channelViewModel);
                _remoteDevicesLoaded = true;
            }
        }

        private void InitDirectConnection()
        {
            // Any existing direct channel is removed first, so disabling the option leaves none.
            var rc = ChannelsRepository.Find(ChannelType.TcpMaster);
            if (rc != null) ChannelsRepository.Remove(rc);
            if (!Options.UseDirectConnection) return;
            try
            {
                // A failure to create the channel is only logged, and no direct channel exists
                // afterwards.
                ChannelsRepository.Add(new ModBusMasterIpChannel(Options.DirectConnectHost, Options.DirectConnectPort, Options.DirectConnectMsgTimeout, true));
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при подключении к {Options.DirectConnectHost}:{Options.DirectConnectPort}.\r\n{ex}");
            }
        }

        private void InitWifiConnection()
        {
            // Any existing WiFi channel is removed first, so disabling the option leaves none.
            var rc = ChannelsRepository.Find(ChannelType.WiFi);
            if (rc != null) ChannelsRepository.Remove(rc);
            if (!Options.WifiEnable) return;
            try
            {
                // TcpClient connects in its constructor, so an unreachable address throws here and
                // is logged with no WiFi channel added.
                ChannelsRepository.Add(new ModBusMasterChannel(new TcpClientAdapter(new TcpClient(Options.WifiIpAddress, Options.WifiPort)), Options.WifiReadTimeoutMilliseconds, true, ChannelType.WiFi));
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при подключении к {Options.WifiIpAddress}:{Options.WifiPort}.\r\n{ex}");
            }
        }

        private void InitRs485Channel()
        {
            // The previous serial channel is removed first, so disabling the option leaves none.
            var channel = ChannelsRepository.Find(ChannelType.Master);

            if (channel != null)
                ChannelsRepository.Remove(channel);

            if (!Options.SerialEnable)
                return;

            // Whether the port will be opened; it becomes false when no port is chosen and none
            // exists, or when the chosen port is missing.
            var checkPortExist = true;

            // если порт не выбран
            if (string.IsNullOrEmpty(Options.SerialPortName) || Options.SerialPortName.Equals("COM0"))
            {
                // будем открывать первый доступный порт
                var comPortName = SerialPort.GetPortNames().FirstOrDefault();
                // E.g. the system has COM3 and COM5 with no port chosen: COM3 is stored in Options
                // and used.
                if (comPortName != null)
                {
                    Options.SerialPortName = comPortName;
                    checkPortExist = true;
                }
                else
                {
                    // With no ports at all COM0 is kept, and the checks below decide whether a
                    // channel is still created.
                    Options.SerialPortName = "COM0";
                    checkPortExist = false;
                }
            }


            // A chosen name absent from the system's port list is reported, and the channel is
            // still added without opening the port.
            if (!SerialPort.GetPortNames().Any(x => x.Equals(Options.SerialPortName)))
            {
                checkPortExist = false;
                ShowMsgBox(MainWindow, $"Произошла ошибка при открытии COM-порта {Options.SerialPortName}.\n\nCOM-порт не найден в системе", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }


            try
            {
                _log.Debug($"Параметры порта канала {ChannelType.Master.GetName()}: {Options.SerialPortName},{Options.SerialPortBaudRate},{Options.SerialPortParity},{Options.SerialPortDataBits},{Options.SerialPortStopBits}.");
                ComPort comPort = new ComPort(Options.SerialPortName, (uint)Options.SerialPortBaudRate, Options.SerialPortParity, Options.SerialPortDataBits, Options.SerialPortStopBits);

                // The port is opened only when it exists; the same flag is passed to the channel.
                if (checkPortExist) comPort.Open();

                _log.Info($"Открыт порт {comPort.Device}.");
                ChannelsRepository.Add(new ModBusMasterChannel(new Rs485Port(comPort), Options.ReadTimeoutMilliseconds, checkPortExist, ChannelType.Master));
            }
            catch (Exception ex)
            {
                // If creating or opening the port throws, the error is shown and no serial channel
                // is added.
                ShowMsgBox(MainWindow, $"Произошла ошибка при открытии COM-порта {Options.SerialPortName}.\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// While SplashScreenHelper holds a splash window the box is shown on the splash thread
        /// with that window as owner; otherwise owner is used.
        /// </summary>
        private void ShowMsgBox(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            if (SplashScreenHelper.SplashScreen != null)
                SplashScreenHelper.Invoke(() => MessageBox.Show(SplashScreenHelper.SplashScreen,
                    messageBoxText, caption,
                    button, icon));
            else
                MessageBox.Show(owner,
                    messageBoxText, caption,
                    button, icon);
        }

        private async Task<RemoteConfigurationChannel> InitTcpServerChannel()
        {
            // Cleared so list updates arriving during reconnection are ignored until
            // ReinitChannels finishes its device search.
            _remoteDevicesLoaded = false;
            var currentChannel = ChannelsRepository.Find(ChannelType.TcpServer);

            if (currentChannel != null)
            {
                if (currentChannel is RemoteConfigurationChannel remoteConfigurationChannel)
                {
                    // Handlers are detached before removal so the old channel's events no longer
                    // reach this object.
                    remoteConfigurationChannel.ConnectionStatusChanged -= RemoteConnectionStatusChanged;
                    remoteConfigurationChannel.DevicesListChanged -= ChannelOnDevicesListChanged;
                    ChannelsRepository.Remove(currentChannel);
                }
            }

            if (Options.ConnectToServer)
                _log.DebugFormat("Параметры подключения к серверу {0}:{1}, {2}", Options.ServerAddress, Options.ServerPort, Options.ServerLogin);
            else
                return null;

            try
            {
                // Version sent with the credentials comes from the deployment when
                // network-deployed, else from the assembly.
                var currentVersion = ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.CurrentVersion : typeof(MainWindow).Assembly.GetName().Version;

                // Timeout is ten times the read timeout, e.g. 1500 ms gives 15 s.
                var channel = new RemoteConfigurationChannel(new TcpClient(), false, TimeSpan.FromMilliseconds(Options.ReadTimeoutMilliseconds*10));
                // The channel is added and subscribed before Auth, so status changes during login
                // already reach the handlers; after a failed login it stays in the repository
                // until the next rebuild removes it.
                ChannelsRepository.Add(channel);
                channel.ConnectionStatusChanged += RemoteConnectionStatusChanged;
                channel.DevicesListChanged += ChannelOnDevicesListChanged;
                if (!(await channel.Auth(Options.ServerAddress, Options.ServerPort, Options.ServerLogin,
                        Options.ServerPassword, currentVersion)))
                {
                    // A false Auth result is thrown so it takes the same message path as a
                    // connection error.
                    throw new Exception("Ошибка при подключении к серверу. Неверный логин и/или пароль");
                }

                return channel;
            }
            catch (Exception ex)
            {
                if (SplashScreenHelper.SplashScreen != null) SplashScreenHelper.Invoke(() => MessageBox.Show(SplashScreenHelper.SplashScreen,
                           $"Произошла ошибка при подключении к серверу {Options.ServerAddress}:{Options.ServerPort}.\n{ex.Message}", "Ошибка",
                           MessageBoxButton.OK, MessageBoxImage.Error));
                else
                {
                    MessageBox.Show(MainWindow,
                        $"Произошла ошибка при подключении к серверу {Options.ServerAddress}:{Options.ServerPort}.\n{ex.Message}", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Null tells ReinitChannels there is no connected server channel to search.
            return null;
        }

        /// <summary>
        /// Merges a server-reported transmitter list into the tree: known transmitters (matched by
        /// Id) are updated and their devices synced by address, unknown ones are added through the
        /// presenter; transmitters missing from the new list are left in place.
        /// </summary>
        private void ChannelOnDevicesListChanged(IRemoteChannel channel, TransmitterInfo[] transmitters)
        {
            if (!_remoteDevicesLoaded)
            {
                return;
            }

            var remTransmitters = _mainPresenter.GetTransmitters(channel);

            // обновляем данные по передатчикам на новых
            for (var t = 0; t < transmitters.Length; t++)
            {
                var transmitter = transmitters[t];

                var existTransmitter = remTransmitters.FirstOrDefault(x => x.Id == transmitter.Id);
                if (existTransmitter != null)
                {
                    existTransmitter.Description = transmitter.Description;
                    existTransmitter.UserFirstName = transmitter.UserFirstName;
                    existTransmitter.UserLastName = transmitter.UserLastName;
                    existTransmitter.UserPatronymic = transmitter.UserPatronymic;
                    existTransmitter.DeviceStatus = transmitter.DeviceStatus;

                    var children = existTransmitter.Children.OfType<TcpDeviceViewModel>().ToList();

                    // Удаляем устройства которых больше не в списке
                    var dist = children.Select(x => x.Address).Except(transmitter.Devices.Select(x => x.Address)).ToList();
                    if (dist.Count > 0)
                    {
                        for (var index = 0; index < dist.Count; index++)
                        {
                            existTransmitter.RemoveChild(children.FirstOrDefault(x => x.Address == dist[index]));
                        }
                    }

                    // Re-read after removals so the loop below matches only remaining devices.
                    children = existTransmitter.Children.OfType<TcpDeviceViewModel>().ToList();

                    for (var d = 0; d < transmitter.Devices.Count; d++)
                    {
                        var transmDev = transmitter.Devices[d];
                        var existDev = children.FirstOrDefault(y => y.Address == transmDev.Address);
                        if (existDev != null)
                        {
                            existDev.Description = transmDev.Description;
                            existDev.SoftwareVersion = transmDev.SoftwareVersion;
                            existDev.DeviceStatus = transmDev.DeviceStatus;
                            existDev.Number = transmDev.Number;
                            existDev.SetSections(transmDev.Sections);
                        }
                        else existTransmitter.AddChild(new TcpDeviceInfo(transmDev.Id, transmDev.Address, transmDev.Number, transmDev.Description, transmDev.Type, transmDev.SoftwareVersion, transmDev.DeviceStatus, transmDev.Sections));
                    }
                }
                else
                    _mainPresenter.AddTransmitter(new DeviceFoundArgs(channel, transmitters[t]));
            }
        }

        /// <summary>
        /// Refreshes the tree on any status change; when the channel became unavailable it marks
        /// all its devices offline, disconnects the current device and reports the error,
        /// marshalling to the splash or application dispatcher since the event may arrive on
        /// another thread.
        /// </summary>
        private void RemoteConnectionStatusChanged(object sender, EventArgs e)
        {
            var channel = sender as IRemoteChannel;
            if (channel == null) return;
            ChannelTreeViewModel?.RaiseUpdateChannels();
            if (channel.IsAvailable) return;
            foreach (var deviceViewModel in _mainPresenter.GetDevices(channel))
            {
                deviceViewModel.DeviceStatus = DeviceStatus.Offline;
            }
            ChannelTreeViewModel?.RaiseUpdateChannels();
            _mainPresenter?.TryDisconnectDevice();

            if (SplashScreenHelper.SplashScreen != null)
            SplashScreenHelper.Invoke(() =>
                MessageBox.Show(SplashScreenHelper.SplashScreen,
                    $"Произошла ошибка при подключении к серверу {Options.ServerAddress}:{Options.ServerPort}",
                    "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error));
            else this.Dispatcher?.Invoke(new Action(() =>
                     MessageBox.Show(MainWindow,
                         $"Произошла ошибка при подключении к серверу {Options.ServerAddress}:{Options.ServerPort}",
                         "Ошибка",
                         MessageBoxButton.OK, MessageBoxImage.Error)));
        }
    }
}
