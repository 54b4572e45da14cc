/*
 * Wraps a fixed set of channels, one child view model per channel, and lets callers tell every one
 * of them to re-publish its availability.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class ChannelTreeViewModel : ViewModelBase
    {
        private readonly ReadOnlyCollection<ChannelViewModel> _channels;

        public ChannelTreeViewModel(System.Collections.Generic.IEnumerable<IChannel> channels)
        {
            if (channels == null)
                throw new ArgumentNullException(nameof(channels));
            // The channel sequence is enumerated once here, so channels added to the source
            // afterwards never appear.
            _channels = new ReadOnlyCollection<ChannelViewModel>(channels.Select(channel => new ChannelViewModel(channel)).ToList());
        }

        public ReadOnlyCollection<ChannelViewModel> Channels => _channels;

        public void RaiseUpdateChannels()
        {
            // Only IsAvailable is re-announced, and bindings then re-read it from each channel.
            for (var i = 0; i < Channels.Count; i++)
                Channels[i].Update();
        }
    }
}
