using System;
using System.Threading;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano852Pe.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.Domain;

namespace Telmevio.Mitano852Pe.Configuration.View
{
    /// <summary>
    /// Параметры связи и текущее состояние ИСТОК 852PE.
    /// Карта регистров принята по ближайшему родственнику, ИСТОК 852U до версии 4 (его хранитель):
    /// общие настройки 4-29, текущее состояние 11-18, параметры связи 30-118 и 500-514.
    /// </summary>
    public class Mitano852PePresenter
    {
        private readonly Rs485DeviceInfo _deviceInfo;
        private readonly IISTOK852UBefore4Rs485Persister _persister;
        private readonly RecurrentTask _currentStateReader;
        private readonly SynchronizationContext _context;
        private IConfig852PeView _view;
        private GeneralInfo _generalInfo;
        private CurrentState _currentState;

        public event Action<Exception> OnConnectionError;

        public Mitano852PePresenter(Rs485DeviceInfo deviceInfo, IISTOK852UBefore4Rs485Persister persister)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            if (persister == null)
                throw new ArgumentNullException("persister");

            _deviceInfo = deviceInfo;
            _persister = persister;
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            _currentStateReader = new RecurrentTask(TimeSpan.FromSeconds(1), ReadCurrentState);
        }

        public ConnectionPropertiesViewModel ConnectionProperties { get; private set; }

        /// <summary>
        /// Чтение настроек из устройства (в окне хода выполнения)
        /// </summary>
        public void Read()
        {
            _persister.SetProgrammingMode(_deviceInfo.Address, true);
            _generalInfo = _persister.ReadGeneralInfo(_deviceInfo.Address, out _currentState);
            ConnectionProperties = new ConnectionPropertiesViewModel(_persister.ReadConnectionProperties(_deviceInfo.Address));
        }

        /// <summary>
        /// Показать считанное и начать опрос текущего состояния
        /// </summary>
        public void Bind(IConfig852PeView view)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            _view = view;
            _view.Bind(this, ConnectionProperties);
            ShowCurrentState(_currentState);
            _currentStateReader.Start();
        }

        public bool SaveConnectionProperties()
        {
            if (ConnectionProperties.HasErrors)
            {
                _view.ShowError(ConnectionProperties.Error);
                return false;
            }

            try
            {
                _persister.WriteConnectionProperties(_deviceInfo.Address, (ConnectionProperties)ConnectionProperties);
            }
            catch (TimeoutException ex)
            {
                _view.ShowError("Произошла ошибка сохранения.\n\n" + ex.Message);
                return false;
            }

            ConnectionProperties.IsDirty = false;
            return true;
        }

        public void Disconnect(Exception exception)
        {
            _currentStateReader.Stop();
            try
            {
                _persister.SetProgrammingMode(_deviceInfo.Address, false);
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                if (_view != null)
                {
                    _view.Close();
                    _view = null;
                }
                _deviceInfo.NotifyDisconnected(_persister.Channel, exception);
            }
        }

        private void ReadCurrentState()
        {
            try
            {
                var state = _persister.ReadCurrentState(_deviceInfo.Address);
                _context.Post(s => ShowCurrentState((CurrentState)s), state);
            }
            catch (Exception ex)
            {
                _currentStateReader.Stop();
                _context.Post(s => OnConnectionError?.Invoke((Exception)s), ex);
            }
        }

        private void ShowCurrentState(CurrentState state)
        {
            _currentState = state;
            if (_view != null)
                _view.SetCurrentState(new CurrentStateViewModel(state, _generalInfo.IsSupplyPresenceControled, _generalInfo.DischargeVoltage));
        }
    }
}
