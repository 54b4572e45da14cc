namespace Telmevio.Mitano.Configuration.Properties
{
    /// <summary>
    /// Строки программы
    /// </summary>
    internal static class Resources
    {
        internal static string CanNotBeLessThanOne => "Значение не может быть меньше единицы.";

        internal static string ChannelsRepository_Add_ChanelInRepositoryAlready => "Канал уже есть в хранилище.";

        internal static string UnknownValue => "Неизвестное значение.";
    }
}
