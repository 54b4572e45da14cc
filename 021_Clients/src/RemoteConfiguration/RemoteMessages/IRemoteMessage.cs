/*
 * Shared message contract: a fixed type tag plus a settable ciphering flag.
 */
namespace RemoteConfiguration.RemoteMessages
{
    internal interface IRemoteMessage
    {
        RemoteMessageTypes RemoteMessageTypes { get; }

        bool IsCiphered { get; set; }
    }
}
