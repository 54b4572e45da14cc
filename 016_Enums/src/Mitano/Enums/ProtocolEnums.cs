using System;

namespace Mitano.Enums
{
    [Serializable]
    public enum TranslatedMsgStatus : byte
    {
        //Сообщение не было отправлено по причине "нет соединения"
        NotConnected = 0,
        //Успешно отправлено сообщение
        Success = 1
    }

    [Serializable]
    public enum ProtocolTypes : byte
    {
        System = 0,
        IGuard = 1,
        Surgard = 18,
        ServerConfigurator = 19,
        Macroscop = 20,
        CamViewer = 21,
        MobileSosButton = 22,
        Trassir = 23,
        RemoteConfigurator = 24,
        Unknown = 255
    }
}
