using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZV2.Configuration.Domain;
using Telmevio.SKZV2.Configuration.View;

namespace Telmevio.SKZV2.Configuration.ViewModel
{
    public class DeviceSKZViewModel : ViewModelBase
    {
        public const string GeneralPage = "General";
        public const string StatePage = "State";
        public const string ArchivePage = "Archive";

        private readonly DeviceSKZ _device;
        private readonly SKZPresenter _presenter;
        private string _currentPageName;

        public DeviceSKZViewModel(DeviceSKZ device, SKZPresenter presenter)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));

            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);

            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, o => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, o => IsCurrPageDirty);
            RestartDeviceCommand = new RelayCommand(_ => RestartDevice());
            SetServiceModeCommand = new RelayCommand(_ => SetServiceMode());
            SynchronizeDateTimeCommand = new RelayCommand(_ => SynchronizeDateTime());
            WriteElcounterStartKwhCommand = new RelayCommand(_ => WriteElcounterStartKwh(), o => GeneralInfo.ElcounterStartKwhIsDirty);
            ReadArchiveCommand = new RelayCommand(_ => _presenter.ReadArchive());
        }

        public GeneralInfoViewModel GeneralInfo { get; private set; }

        public CurrentStateViewModel CurrentState { get; private set; }

        public ArchiveItemViewModel[] Archive { get; private set; }

        public ICommand SaveToDeviceCommand { get; }

        public ICommand SavePageToDeviceCommand { get; }

        public ICommand RestartDeviceCommand { get; }

        public ICommand SetServiceModeCommand { get; }

        public ICommand SynchronizeDateTimeCommand { get; }

        public ICommand WriteElcounterStartKwhCommand { get; }

        public ICommand ReadArchiveCommand { get; }

        public string Type => _device.DeviceInfo.Type.GetDescription();

        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString(2);

        public string NewAddress
        {
            get => _device.NewAddress.ToString();
            set
            {
                if (value == _device.NewAddress.ToString())
                    return;
                _device.NewAddress = byte.Parse(value);
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public override bool HasErrors => GeneralInfo.HasErrors;

        public static explicit operator DeviceSKZ(DeviceSKZViewModel deviceSkzViewModel)
        {
            return deviceSkzViewModel?._device;
        }

        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
                throw new ArgumentNullException(nameof(generalInfo));
            if (GeneralInfo != null && ReferenceEquals(generalInfo, (GeneralInfo)GeneralInfo))
                return;

            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged(nameof(GeneralInfo));
        }

        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
                throw new ArgumentNullException(nameof(currentState));
            if (CurrentState != null && ReferenceEquals(currentState, (CurrentState)CurrentState))
                return;

            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged(nameof(CurrentState));
        }

        public void RestartDevice()
        {
            ((GeneralInfo)GeneralInfo).ControlRegister |= 4;
            _presenter.WriteControlRegister();
        }

        public void SetServiceMode()
        {
            ((GeneralInfo)GeneralInfo).ServiceModeEnable = (ushort)(CurrentState.ServiceModeEnable ? 0 : 1);
            _presenter.WriteServiceModeRegister();
        }

        public void SynchronizeDateTime()
        {
            _presenter.WriteCurrentDateTime();
        }

        public void WriteElcounterStartKwh()
        {
            _presenter.WriteElcounterStartKwh();
            GeneralInfo.ElcounterStartKwhIsDirty = false;
        }

        public override string GetError(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            if (propertyName == GeneralPage)
                return GeneralInfo.Error;
            if (propertyName.StartsWith(GeneralPage + "."))
                return GeneralInfo.GetError(propertyName.Substring(GeneralPage.Length + 1));
            return base.GetError(propertyName);
        }

        public override bool IsDirty
        {
            get => base.IsDirty || GeneralInfo.IsDirty;
            set => base.IsDirty = value;
        }

        public void SetCurrentPage(string pageName)
        {
            switch (pageName)
            {
                case GeneralPage:
                case StatePage:
                case ArchivePage:
                    break;
                default:
                    throw new ArgumentException("Неверное значение.", nameof(pageName));
            }

            _currentPageName = pageName;
            OnPropertyChanged(nameof(SavePageToDeviceCommand));
        }

        private bool IsCurrPageDirty => _currentPageName == GeneralPage && (base.IsDirty || GeneralInfo.IsDirty);

        private void SaveToDeviceProc(object arg)
        {
            if (!_presenter.SaveToDevice())
                return;

            IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        private void SavePageToDeviceProc(object arg)
        {
            if (_currentPageName != GeneralPage)
                throw new InvalidOperationException("Неизвестная страница");
            if (!_presenter.SaveGeneralInfoToDevice())
                return;
            base.IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            var arr = items.ToArray();
            var lastReadedByDevice = arr.Where(i => i.Index > _device.LastRecordIndex);
            var newReadedRecords = arr.Where(i => i.Index <= _device.LastRecordIndex);
            var union = lastReadedByDevice.Union(newReadedRecords).Reverse();
            Archive = union.Select((item, ix) => new ArchiveItemViewModel(item, ix + 1, _device.GeneralInfo.Shunt)).ToArray();
            OnPropertyChanged(nameof(Archive));
        }
    }
}
