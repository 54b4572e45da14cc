/*
 * RS485 slave-mode configuration: its own bus address, the LoRa devices it maps, and the message
 * parameter layout. Both lists are stored as given, with no null replacement, and the static
 * limits are not applied in the constructor.
 */
namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    using System.Collections.Generic;

    public class Rs485SlaveConfig : Rs485Config
    {
        public Rs485SlaveConfig(byte rsAddress,
            List<Rs485LoraDevice> loraDevices,
            List<Rs485LoraMessageParam> messagesParams) : base(Rs485Modes.Slave)
        {
            RsAddress = rsAddress;
            LoraDevices = loraDevices;
            MessagesParams = messagesParams;
        }

        public static readonly int MaxLoraDevices = 100;

        public static readonly int MaxMsgParameters = 1024;

        public byte RsAddress { get; set; }

        public List<Rs485LoraDevice> LoraDevices { get; }

        public List<Rs485LoraMessageParam> MessagesParams { get; }
    }
}
