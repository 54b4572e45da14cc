namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
    /// <summary>
    /// Класс для хранения статичных данных считанных порционно из прибора.
    /// </summary>
    public static class StaticMemory
    {
        /// <summary>
        /// Хранит устройства MAС-адрес устройства.
        /// </summary>
        private static byte[] _mac;

        /// <summary>
        /// Сохраняет устройства MAС-адрес устройства.
        /// </summary>
        /// <param name="mac">Адрес.</param>
        public static void SetMacAddr(byte[] mac)
        {
            // Keeps the caller's array itself, shared process-wide; later changes to that array
            // show here.
            StaticMemory._mac = mac;
        }

        /// <summary>
        /// Возвращает устройства MAС-адрес устройства.
        /// </summary>
        public static byte[] GetMacAddr()
        {
            // Null until SetMacAddr is called; returns the stored array, not a copy.
            return StaticMemory._mac;
        }
    }
}
