/*
 * Represents a device reached over TCP as a tree node, forwarding edits of number, status,
 * description and version to the device info and raising their changes. For the three Т2ООС_ППКН
 * types, its children are a description row, the section rows and a summary row for all sections.
 * Section lists arrive through the Sections setter or SetSections. Both drop Snyat sections and
 * rebuild the child list on the dispatcher of the thread that created the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class TcpDeviceViewModel : DeviceViewModel
    {
        private readonly TcpDeviceInfo _deviceInfo;

        private readonly DeviceOptions _childDescription;
        private List<SectionInfoViewModel> _sections;
        private readonly Dispatcher _dispatcher;

        public TcpDeviceViewModel(TcpDeviceInfo deviceInfo, TreeViewItemViewModel parent) : base(deviceInfo, parent)
        {
            // The field must be set before the description row reads Description on the next line.
            _deviceInfo = deviceInfo;
            _childDescription = new DeviceOptions(this, "Описание", Description);
            Children.Add(_childDescription);
            // Captured before Sections is assigned, because the setter posts its child rebuild to
            // this dispatcher, which belongs to the thread running the constructor.
            _dispatcher = Dispatcher.CurrentDispatcher;
            Sections = _deviceInfo.Sections.Select(x => new SectionInfoViewModel(this, x)).ToList();

            IsExpanded = false;
        }

        public byte Address => _deviceInfo.Address;

        public uint Number
        {
            get => _deviceInfo.Number;
            set
            {
                _deviceInfo.Number = value;
                OnPropertyChanged(nameof(Number));
                // Name is raised as well, so bindings re-read it after the number changes.
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Hides the base property, with the same behaviour applied to the TCP device info.
        /// </summary>
        public new DeviceStatus DeviceStatus
        {
            get => _deviceInfo.DeviceStatus;
            set
            {
                _deviceInfo.DeviceStatus = value;
                OnPropertyChanged(nameof(DeviceStatus));
            }
        }

        public string Description
        {
            get => _deviceInfo.Description;
            set
            {
                _deviceInfo.Description = value;
                // The description row is kept in step with the device info.
                _childDescription.Value = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        public Version SoftwareVersion
        {
            get => _deviceInfo.SoftwareVersion;
            set
            {
                // Version's == compares components, so an equal version object raises nothing.
                if (_deviceInfo.SoftwareVersion == value)
                    return;
                _deviceInfo.SoftwareVersion = value;
                OnPropertyChanged(nameof(SoftwareVersion));
            }
        }

        public List<SectionInfoViewModel> Sections
        {
            get => _sections;
            set
            {
                // Snyat sections are dropped before anything else, so they never reach the tree.
                var sections = value.Where(x => x.ArmingState != SectionInfo.SectionArmingState.Snyat).ToList();
                if (_deviceInfo.Type == DevicesTypes.Т2ООС_ППКН || _deviceInfo.Type == DevicesTypes.Т2ООС_ППКН_485 ||
                    _deviceInfo.Type == DevicesTypes.Т2ООС_ППКН_ETH)
                {
                    var allEnabled = sections.All(x => x.ArmingState == SectionInfo.SectionArmingState.Napriklad1);
                    var allArmed = sections.All(x => x.ArmingState == SectionInfo.SectionArmingState.Postanovka);
                    // Because the Snyat sections are already gone, allDisabled is true only for an
                    // empty list. In that case every All test is true, and the first, Snyat, is
                    // used for the summary.
                    var allDisabled = sections.All(x => x.ArmingState == SectionInfo.SectionArmingState.Snyat);
                    // The summary row gets SectionInfo.AllSectionsNum and no alarm. Its arming
                    // state is Napriklad1 or Postanovka when every section shares that state, and
                    // Napriklad2 otherwise; for example, one Napriklad1 section and one Postanovka
                    // section give Napriklad2.
                    sections.Add(new SectionInfoViewModel(this, new SectionInfo(allDisabled ? SectionInfo.SectionArmingState.Snyat : allEnabled ? SectionInfo.SectionArmingState.Napriklad1 :
                        allArmed ? SectionInfo.SectionArmingState.Postanovka : SectionInfo.SectionArmingState.Napriklad2, SectionInfo.SectionAlarmState.НетТревоги, SectionInfo.AllSectionsNum, "Все")));
                     _sections = sections;
                    // The rebuild runs later on the captured dispatcher and reads _sections only
                    // then, so a list assigned before it runs is the one shown. The description
                    // row is re-added first to keep it at the top.
                    _dispatcher.InvokeAsync(() =>
                    {
                        Children.Clear();
                        Children.Add(_childDescription);

                        for (var i = 0; i < _sections.Count; i++)
                        {
                            Children.Add(_sections[i]);
                        }
                    });
                }
                else
                {
                    // Other device types keep the list, but their child rows stay unchanged.
                    _sections = sections;
                }
                OnPropertyChanged(nameof(Sections));
            }
        }

        public void SetSections(List<SectionInfo> sections)
        {
            // Wraps each section and passes the list through the same filtering setter.
            Sections = sections.Select(x => new SectionInfoViewModel(this, x)).ToList();
        }
    }
}
