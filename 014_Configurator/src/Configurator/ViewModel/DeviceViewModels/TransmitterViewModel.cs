/*
 * Builds the tree node for one transmitter, with a status row, an optional user-name row and one
 * child node per TCP device. Every change to the children list is queued on the application
 * dispatcher at DataBind priority, so callers on other threads can use it, but the tree only
 * updates once the queue runs. Setters write through to the shared TransmitterInfo and then
 * re-check whether the user-name row should be shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class TransmitterViewModel : DeviceViewModel
    {
        private readonly TransmitterInfo _transmitter;

        private readonly DeviceOptions _childStatus;
        private readonly DeviceOptions _childUsername;

        private readonly Dispatcher _dispatcher;

        private bool _isConnected;

        /// <summary>
        /// The dispatcher is taken from Application.Current, so a WPF application must be running.
        /// Devices are copied with ToArray before they are added.
        /// </summary>
        public TransmitterViewModel(TransmitterInfo transmitter, IEnumerable<TcpDeviceInfo> devices, TreeViewItemViewModel parent) : base(transmitter, parent)
        {
            _transmitter = transmitter;
            _dispatcher = Application.Current.Dispatcher;
            _childStatus = new DeviceOptions(this, "Статус", DeviceStatusText);
            _childUsername = new DeviceOptions(this, "ФИО пользователя", "");
            Children.Add(_childStatus);
            foreach (var device in devices.ToArray())
                Children.Add(Create(device, this));
            // This insertion is queued after the device children are already added. With any
            // device present, the count is at least two, so the name row lands at index 1.
            CheckAddUsername();
            IsExpanded = false;
        }

        public void AddChild(TcpDeviceInfo device)
        {
            // Nodes are added asynchronously, in queue order, so the new node is not in Children
            // when this method returns.
            _dispatcher.BeginInvoke((Action) (() => { Children.Add(Create(device, this)); }), DispatcherPriority.DataBind);
        }

        public void RemoveChild(DeviceViewModel device)
        {
            _dispatcher.BeginInvoke((Action) (() => { Children.Remove(device); }), DispatcherPriority.DataBind);
        }

        public TransmitterInfo TransmitterInfo => _transmitter;

        public uint Id => _transmitter.Id;

        
        /// <summary>
        /// The name text is updated at once, but adding or removing the row is deferred. The Any
        /// guard stops the row appearing twice after repeated calls. Example: status plus three
        /// devices gives a count of 4, so the row is inserted at index 1, directly under the
        /// status.
        /// </summary>
        private void CheckAddUsername()
        {
            if (_transmitter.DeviceStatus == DeviceStatus.UserSelected)
            {
                _childUsername.Value = $"{_transmitter.UserLastName} {_transmitter.UserFirstName} {_transmitter.UserPatronymic}".Trim();
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (Children.Any(x => x == _childUsername))
                        return;
                    // When the status row is the only child, Insert(1) is still valid, but Add is
                    // used instead.
                    if (Children.Count >= 2)
                        Children.Insert(1 , _childUsername);
                    else 
                        Children.Add(_childUsername);
                }), DispatcherPriority.DataBind);
            }
            else
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    Children.Remove(_childUsername);
                }), DispatcherPriority.DataBind);
            }
        }

        public uint ConfigModeUserId
        {
            get => _transmitter.ConfigModeUserId;
            set
            {
                _transmitter.ConfigModeUserId = value;
                CheckAddUsername();
            }
        }

        public string UserFirstName
        {
            get => _transmitter.UserFirstName;
            set
            {
                _transmitter.UserFirstName = value;
                CheckAddUsername();
            }
        }

        public string UserLastName
        {
            get => _transmitter.UserLastName;
            set
            {
                _transmitter.UserLastName = value;
                CheckAddUsername();
            }
        }

        public string UserPatronymic
        {
            get => _transmitter.UserPatronymic;
            set
            {
                _transmitter.UserPatronymic = value;
                CheckAddUsername();
            }
        }

        
        public string Description
        {
            get => _transmitter.Description;
            set
            {
                _transmitter.Description = value;
                // Name is raised too, so bindings to Name refresh when the description changes.
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// The new modifier hides the base member, so code holding a DeviceViewModel reference will
        /// not reach this setter.
        /// </summary>
        public new DeviceStatus DeviceStatus
        {
            get => _transmitter.DeviceStatus;
            set
            {
                _transmitter.DeviceStatus = value;
                // The status row is refreshed here because it only received its initial text in
                // the constructor.
                _childStatus.Value = Domain.DeviceStatusHelper.GetDescription(value);
                OnPropertyChanged(nameof(DeviceStatus));
                OnPropertyChanged(nameof(DeviceStatusText));
                CheckAddUsername();
            }
        }

        public string DeviceStatusText => Domain.DeviceStatusHelper.GetDescription(_transmitter.DeviceStatus);
    }
}
