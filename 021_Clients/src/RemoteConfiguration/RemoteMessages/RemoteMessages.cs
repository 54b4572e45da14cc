/*
 * Declares the payloads exchanged in the remote-configuration protocol: a key exchange (an
 * exponent and modulus answer, then a key and IV), login, a nested transmitter/device/section
 * listing, keep-alive, raw byte requests relayed to a device, configuration reloads and guard
 * commands. Every message class implements IRemoteMessage with a fixed type tag and an IsCiphered
 * flag that starts false and stays publicly settable. Apart from that flag, no property can be set
 * from outside its class after construction. Json.NET attributes appear only on
 * DoCommandOnDeviceAnswer, which has a separate construction path for deserialization.
 */
using Mitano.Enums;
using Mitano.Enums.Devices;
using Newtonsoft.Json;
using System;

namespace RemoteConfiguration.RemoteMessages
{
    /// <summary>
    /// State of one section of a device, carried in RemoteDevice.Sections; immutable once built.
    /// </summary>
    internal class SectionInfoRemote
    {
        /// <summary>
        /// Byte-backed, so values are 0 to 3 in declaration order: Normal is 0 and Fire is 3.
        /// </summary>
        public enum SectionAlarmStateRemote : byte
        {
            Normal,
            Faulty,
            Alarm,
            Fire
        }

        /// <summary>
        /// Byte-backed like the alarm enum: Disabled is 0 and ArmedPart is 3.
        /// </summary>
        public enum SectionArmingStateRemote : byte
        {
            Disabled,
            Disarmed,
            Armed,
            ArmedPart
        }

        public SectionArmingStateRemote ArmingState { get; }
        public SectionAlarmStateRemote AlarmState { get; }
        public int SectionNum { get; }
        public string SectionName { get; }

        /// <summary>
        /// sectionName defaults to an empty string, so a caller that omits it gets "" rather than
        /// null.
        /// </summary>
        public SectionInfoRemote(SectionArmingStateRemote armingState, SectionAlarmStateRemote alarmState, int sectionNum, string sectionName = "")
        {
            ArmingState = armingState;
            AlarmState = alarmState;
            SectionNum = sectionNum;
            SectionName = sectionName;
        }
    }

    /// <summary>
    /// Static container that only groups the nested message and model classes; it holds no state of
    /// its own.
    /// </summary>
    public static class RemoteMessages
    {
        /// <summary>
        /// Carries no payload: the type tag alone is the request.
        /// </summary>
        internal class GetOpenKey : IRemoteMessage
        {
            public GetOpenKey()
            {
            }

            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.GetOpenKey;

            /// <summary>
            /// Starts false for every message; the setter exists because the interface requires it,
            /// so the flag can be changed after construction.
            /// </summary>
            public bool IsCiphered { get; set; } = false;
        }

        /// <summary>
        /// Reply to GetOpenKey. Exponent and Modulus keep the caller's array references, so later
        /// changes to those arrays show through this message.
        /// </summary>
        internal class GetOpenKeyAnswer : IRemoteMessage
        {
            public GetOpenKeyAnswer(byte[] exponent, byte[] modulus)
            {
                Exponent = exponent;
                Modulus = modulus;
            }

            public byte[] Exponent { get; }
            public byte[] Modulus { get; }

            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.GetOpenKeyAnswer;

            public bool IsCiphered { get; set; } = false;
        }

        /// <summary>
        /// Carries a key and an IV as byte arrays, stored by reference as passed.
        /// </summary>
        internal class HiddenKey : IRemoteMessage
        {
            public HiddenKey(byte[] key, byte[] iv)
            {
                Key = key;
                Iv = iv;
            }

            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.HiddenKey;

            public bool IsCiphered { get; set; } = false;

            public byte[] Key { get; }

            public byte[] Iv { get; }
        }

        /// <summary>
        /// Acknowledges HiddenKey with no payload and no explicit constructor.
        /// </summary>
        internal class HiddenKeyAnswer : IRemoteMessage
        {
            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.HiddenKeyAnswer;

            public bool IsCiphered { get; set; } = false;
        }



        /// <summary>
        /// Login request: credentials, the requested keep-alive interval, the app and protocol
        /// versions and the client platform.
        /// </summary>
        internal class Auth : IRemoteMessage
        {
            public Auth(string login, string password, TimeSpan keepAliveTime, Version appVersion,
                Version protocolVersion, RemoteAppPlatforms platform)
            {
                Login = login;
                Password = password;
                KeepAliveTime = keepAliveTime;
                AppVersion = appVersion;
                ProtocolVersion = protocolVersion;
                Platform = platform;
            }

            /// <summary>
            /// Leaves every get-only property at its default: null strings and versions,
            /// TimeSpan.Zero for KeepAliveTime, and Platform equal to Windows because that member
            /// is value 0.
            /// </summary>
            protected Auth()
            {

            }

            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.Auth;

            public bool IsCiphered { get; set; } = false;

            public string Login { get; }

            public string Password { get; }

            public TimeSpan KeepAliveTime { get; }

            public Version AppVersion { get; }

            public Version ProtocolVersion { get; }

            public RemoteAppPlatforms Platform { get; }
        }

        /// <summary>
        /// Login reply pairing a success flag with a user id; both are set only by the constructor.
        /// </summary>
        internal class AuthResult : IRemoteMessage
        {
            public AuthResult(bool success, uint userId)
            {
                Success = success;
                UserId = userId;
            }

            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.AuthResult;

            public bool IsCiphered { get; set; } = false;

            public uint UserId { get; }

            public bool Success { get; }
        }

        /// <summary>
        /// Request for the transmitter listing; its reply is TransmittersList.
        /// </summary>
        internal class GetDevicesList : IRemoteMessage
        {
            public GetDevicesList()
            {
            }

            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.GetDevicesList;

            public bool IsCiphered { get; set; } = false;
        }

        /// <summary>
        /// One device reached through a transmitter, addressed by TransmitterId together with the
        /// one-byte RsAddress, so each transmitter can address at most 256 devices.
        /// </summary>
        internal class RemoteDevice
        {
            /// <summary>
            /// Nothing in RemoteDevice uses this enum; RemoteTransmitter.Status is its user.
            /// </summary>
            internal enum DeviceStatus
            {
                Offline,
                Online,
                DownloadConfig,
                UploadConfig,
                InConfigMode
            }

            /// <summary>
            /// description is the fourth parameter even though it is assigned last; callers must
            /// pass arguments in parameter order.
            /// </summary>
            public RemoteDevice(uint transmitterId, byte rsAddress, uint number, string description, DevicesTypes deviceType,
                Version version, SectionInfoRemote[] sections)
            {
                TransmitterId = transmitterId;
                RsAddress = rsAddress;
                Number = number;
                DeviceType = deviceType;
                Version = version;
                Sections = sections;
                Description = description;
            }

            public uint TransmitterId { get; }
            public byte RsAddress { get; }
            public uint Number { get; }
            public string Description { get; }
            public DevicesTypes DeviceType { get; }
            public Version Version { get; }
            public SectionInfoRemote[] Sections { get; }
        }

        /// <summary>
        /// Top level of the listing: a transmitter with its status, config-mode user details and
        /// the devices behind it.
        /// </summary>
        internal class RemoteTransmitter
        {
            /// <summary>
            /// inConfigModeUserId and the three name parts are stored alongside status; nothing
            /// here requires them to match any particular status value.
            /// </summary>
            public RemoteTransmitter(uint transmitterId,string description, DevicesTypes deviceType,
                Version version,RemoteDevice.DeviceStatus status,uint inConfigModeUserId, string userFirstName, string userLastName, string userPatronymic,
                RemoteDevice[] devices)
            {
                TransmitterId = transmitterId;
                Description = description;
                DeviceType = deviceType;
                Version = version;
                Status = status;
                InConfigModeUserId = inConfigModeUserId;
                UserFirstName = userFirstName;
                UserLastName = userLastName;
                UserPatronymic = userPatronymic;
                Devices = devices;
            }

            public uint TransmitterId { get;}
            public string Description { get; }
            public DevicesTypes DeviceType { get;}
            public Version Version { get;}
            public RemoteDevice.DeviceStatus Status { get;}
            public uint InConfigModeUserId { get; }
            public string UserFirstName { get; }
            public string UserLastName { get; }
            public string UserPatronymic { get; }
            public RemoteDevice[] Devices { get;}
        }

        /// <summary>
        /// Reply to GetDevicesList. No class is named DevicesList, but this one reports that tag,
        /// so a handler matching on the tag receives a TransmittersList.
        /// </summary>
        internal class TransmittersList : IRemoteMessage
        {
            public TransmittersList(RemoteTransmitter[] transmitters)
            {
                Transmitters = transmitters;
            }

            /// <summary>
            /// Tag DevicesList, not a tag named after the class.
            /// </summary>
            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.DevicesList;

            public bool IsCiphered { get; set; } = false;

            public RemoteTransmitter[] Transmitters { get; }
        }

        /// <summary>
        /// Payload-free message whose tag is its only content.
        /// </summary>
        internal class KeepAlive : IRemoteMessage
        {
            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.KeepAlive;

            public bool IsCiphered { get; set; } = false;
        }

        /// <summary>
        /// Relays raw bytes to the device at TransmitterId and DeviceRsAddress; RequestWaitTime
        /// travels with the request, and ForceTranslateToDevice defaults to false when omitted.
        /// </summary>
        internal class RequestToDevice : IRemoteMessage
        {
            public RequestToDevice(uint transmitterId, byte deviceRsAddress, byte[] data,
                TimeSpan requestWaitTime, bool forceTranslateToDevice = false)
            {
                TransmitterId = transmitterId;
                DeviceRsAddress = deviceRsAddress;
                Data = data;
                RequestWaitTime = requestWaitTime;
                ForceTranslateToDevice = forceTranslateToDevice;
            }
            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.RequestToDevice;

            public bool IsCiphered { get; set; } = false;

            public uint TransmitterId { get; }

            public byte DeviceRsAddress { get; }

            public byte[] Data { get; }
            public bool ForceTranslateToDevice { get; }

            public TimeSpan RequestWaitTime { get; }
        }

        /// <summary>
        /// Device reply carrying raw bytes; failMessage defaults to "" so a successful reply needs
        /// no message.
        /// </summary>
        internal class ResponseFromDevice : IRemoteMessage
        {
            public ResponseFromDevice(byte[] data, bool success, string failMessage = "")
            {
                Data = data;
                Success = success;
                FailMessage = failMessage;
            }

            public RemoteMessageTypes RemoteMessageTypes => RemoteMessageTypes.ResponseFromDevice;

            public bool IsCiphered { get; set; } = false;

            public byte[] Data { get; }

            public bool Success { get; }

            public string FailMessage { get; }
        }

        /// <summary>
        /// Asks for the configuration of the device at TransmitterId and RsAddress to be reloaded.
        /// </summary>
        internal class ReloadConfigurationFromDevice: IRemoteMessage
        {
            public ReloadConfigurationFromDevice(uint transmitterId,byte rsAddress)
            {
                TransmitterId = transmitterId;
                RsAddress = rsAddress;
            }

            public bool IsCiphered { get; set; } = false;

            public uint TransmitterId { get; }
            public byte RsAddress { get; }

            /// <summary>
            /// A get-only property initialised once; it returns the same fixed value as the
            /// expression-bodied tags used by earlier classes.
            /// </summary>
            public RemoteMessageTypes RemoteMessageTypes { get; } = RemoteMessageTypes.ReloadDeviceConfig;
        }

        /// <summary>
        /// Outcome of a reload request: success flag plus an optional failure text defaulting to
        /// "".
        /// </summary>
        internal class ReloadConfigurationFromDeviceAnswer : IRemoteMessage
        {
            public ReloadConfigurationFromDeviceAnswer(bool success, string failMessage = "")
            {
                Success = success;
                FailMessage = failMessage;
            }

            public RemoteMessageTypes RemoteMessageTypes { get; } = RemoteMessageTypes.ReloadDeviceConfigAnswer;
            public bool IsCiphered { get; set; } = false;

            public bool Success { get; }

            public string FailMessage { get; }
        }

        /// <summary>
        /// Sends a guard command with a 16-bit attribute to the device at TransmitterId and
        /// RsAddress, with the wait time carried alongside.
        /// </summary>
        internal class DoCommandOnDevice : IRemoteMessage
        {
            public DoCommandOnDevice(uint transmitterId,byte rsAddress, GuardV2CommandsParams.GuardCommands command, ushort attribute, TimeSpan requestWaitTime)
            {
                TransmitterId = transmitterId;
                RsAddress = rsAddress;
                Command = command;
                Attribute = attribute;
                RequestWaitTime = requestWaitTime;
            }

            public bool IsCiphered { get;  set; } = false;

            public uint TransmitterId { get; }
            public byte RsAddress { get; }
            public GuardV2CommandsParams.GuardCommands Command { get; }
            public ushort Attribute { get; }
            public TimeSpan RequestWaitTime { get; }
            public RemoteMessageTypes RemoteMessageTypes { get; } = RemoteMessageTypes.DoCommandOnDevice;
        }

        /// <summary>
        /// Has two constructors: one reports only success or failure, the other carries the
        /// device's command details.
        /// </summary>
        internal class DoCommandOnDeviceAnswer : IRemoteMessage
        {
            /// <summary>
            /// Short form: the detail properties stay at their defaults, so DeviceNumber,
            /// Attribute, TaskNumber and ErrorCode are 0.
            /// </summary>
            public DoCommandOnDeviceAnswer(bool success, string failMessage = "")
            {
                Success = success;
                FailMessage = failMessage;
            }

            /// <summary>
            /// Json.NET calls this constructor when deserializing. It chains to this(true, ""), so
            /// Success starts true. Because Success and FailMessage are marked JsonProperty with
            /// private setters, Json.NET can then overwrite them from the JSON: a body with Success
            /// false and FailMessage "timeout" ends with exactly those values, not true and "".
            /// </summary>
            [JsonConstructor]
            public DoCommandOnDeviceAnswer(uint deviceNumber, GuardV2CommandsParams.GuardCommands command,
                GuardV2CommandsParams.CommandState state, byte attribute, byte taskNumber, byte errorCode) : this(true, "")
            {
                DeviceNumber = deviceNumber;
                Command = command;
                State = state;
                Attribute = attribute;
                TaskNumber = taskNumber;
                ErrorCode = errorCode;
            }

            public uint DeviceNumber { get; }
            public GuardV2CommandsParams.GuardCommands Command { get; }
            public GuardV2CommandsParams.CommandState State { get; }
            public byte Attribute { get; }
            public byte TaskNumber { get; }
            public byte ErrorCode { get; }



            public bool IsCiphered { get; set; } = false;

            /// <summary>
            /// JsonProperty lets Json.NET use the private setter after the constructor has run.
            /// </summary>
            [JsonProperty]
            public bool Success { get; private set; }

            /// <summary>
            /// Same as Success: the value from the JSON replaces the "" set by the chained
            /// constructor.
            /// </summary>
            [JsonProperty]
            public string FailMessage { get; private set; }

            /// <summary>
            /// Fixed tag, stored once like the other answer classes that use an initialised
            /// property.
            /// </summary>
            public RemoteMessageTypes RemoteMessageTypes { get; } = RemoteMessageTypes.DoCommandOnDeviceAnswer;
        }
    }
}
