/*
 * Byte-sized serializable codes for a connection's run state and for its transport or role.
 */
using System;

namespace Mitano.Enums
{
    [Serializable]
    public enum ConnectionStates : byte
    {
        Stopped = 0,
        Runned = 1,
        ErrorWhenStarting = 2,
        ErrorWhenWorking = 3,
        RunnedWithoutClients = 4,
        LostConnectionWaitReconnect = 5,
        TemplatesNotLoaded = 6

    }

    [Serializable]
    public enum ConnectionTypes : byte
    {
        Configurator = 0,
        TCPClient = 1,
        TCPServer = 2,
        UDPClient = 4,
        UDPServer = 8,
        COMClient = 16,
        COMServer = 32,
        CSDReceiver = 64,
        WebClient = 128,
        /// <summary>
        /// Up to WebClient each value is a single bit, but WebServer is 129, which shares bits with
        /// TCPClient and WebClient, so compare these values whole rather than by mask.
        /// </summary>
        WebServer = 129,
        Unknown = 255
    }
}
