/*
 * Platforms a client can report in Auth; only Windows is defined.
 */
namespace RemoteConfiguration.RemoteMessages
{
    internal enum RemoteAppPlatforms
    {
        Windows
    }
}
