/*
 * Tags naming each message kind, numbered implicitly from zero in declaration order, so inserting
 * or reordering members shifts the value of every member after it.
 */
namespace RemoteConfiguration.RemoteMessages
{
    internal enum RemoteMessageTypes
    {
        Auth,
        AuthResult,
        GetDevicesList,
        DevicesList,
        KeepAlive,
        RequestToDevice,
        ResponseFromDevice,
        GetOpenKey,
        GetOpenKeyAnswer,
        HiddenKey,
        HiddenKeyAnswer,
        ReloadDeviceConfig,
        ReloadDeviceConfigAnswer,
        DoCommandOnDevice,
        DoCommandOnDeviceAnswer
    }
}
