/*
 * Presents one channel as a root tree node. It reads its name, type and availability straight from
 * the channel and raises a change for availability only when Update is called, because the
 * channel's own changes are not observed.
 */
using System;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class ChannelViewModel : TreeViewItemViewModel, IEquatable<IChannel>
    {
        private readonly IChannel _channel;

        /// <summary>
        /// A null parent makes this a root node, so expanding it propagates no further up.
        /// </summary>
        public ChannelViewModel(IChannel channel) : base(null)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        }

        public string Name => _channel.ChannelType.GetName();

        public ChannelType ChannelType => _channel.ChannelType;

        public IChannel Channel => _channel;

        public bool IsAvailable => _channel.IsAvailable;

        public void Update()
        {
            OnPropertyChanged(nameof(IsAvailable));
        }

        public bool Equals(IChannel other)
        {
            // Equality defers to the channel's own Equals, which lets a channel be matched against
            // its view model.
            return _channel.Equals(other);
        }
    }
}
