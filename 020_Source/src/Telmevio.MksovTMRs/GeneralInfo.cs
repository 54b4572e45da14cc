/*
 * Register codes for GSM mode and analog channel mode, cast by Persister.
 */
namespace Telmevio.MksovTMRs.Configuration.Domain
{
    public enum GsmModes
    {
        Unknown = 0,
        Server = 1
    }

    public enum AnalogChannelMode
    {
        Mode420Ma = 0,
        Mode020Ma = 1
    }
}
