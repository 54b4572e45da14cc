/*
 * Keeps one MAC address in process-wide static state for any caller to store and read back.
 */
namespace Telmevio.Mitano852U.Configuration.DataAccess
{
    public static class StaticMemory
    {
        /// <summary>
        /// Null until SetMacAddr runs; holds the caller's array itself, not a copy.
        /// </summary>
        private static byte[] _mac;
        public static void SetMacAddr(byte[] mac)
        {
            _mac = mac;
        }
        public static byte[] GetMacAddr()
        {
            return _mac;
        }
    }
}
