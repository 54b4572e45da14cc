namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    /// <summary>
    /// Функции ключа ТМ. Имена хранятся в файле конфигурации.
    /// </summary>
    public enum KeyFunctions : byte
    {
        NotUsed = 0
        , Deactivated = NotUsed
        , Set = 2
        , Remove = 4
        , SetRemove = 6
        , ForcedRemove = 8
        , RapidResponseTeamComing = 10
    }
}
