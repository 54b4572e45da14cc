/*
 * Converts remote messages to and from JSON text that carries type names, so deserializing through
 * IRemoteMessage can rebuild the concrete message type. On write, a nested binder records types
 * from the executing assembly under the fixed assembly name "RemoteConfiguration". On read, it
 * maps that name back and checks each resolved type against an allow-list before Json.NET uses it.
 * All entry points share one static settings object, and the byte variants wrap the same calls
 * with UTF-8.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RemoteConfiguration.RemoteMessages;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

internal static class RemoteMessageSerializer
{
    class RemoteMessageSerializationBinder : ISerializationBinder
    {
        public Type BindToType(string assemblyName, string typeName)
        {
            Type type;
            // Names written by BindToName under the "RemoteConfiguration" alias are looked up in
            // the executing assembly; any other assembly name is loaded by name first.
            if (assemblyName.Equals("RemoteConfiguration"))
            {
                type = Assembly.GetExecutingAssembly().GetType(typeName);
            }
            else
            {
                type = Assembly.Load(assemblyName).GetType(typeName);
            }
            // An unknown type name yields null, which IsAllowed rejects, so Json.NET gets a
            // JsonSerializationException rather than a null type.
            if (!IsAllowed(type))
            {
                throw new JsonSerializationException("Type '" + typeName + "' is not permitted.");
            }
            return type;
        }

        private static bool IsAllowed(Type type)
        {
            if (type == null) return false;
            // Arrays are judged by their element type; for example, int[][] recurses down to int.
            if (type.IsArray) return IsAllowed(type.GetElementType());
            // A generic type passes only if every type argument passes; its open definition is
            // then accepted at once if it is Nullable<> or from System.Collections.Generic, so
            // List<X> passes when X is a message type from this assembly.
            if (type.IsGenericType)
            {
                foreach (Type arg in type.GetGenericArguments())
                {
                    if (!IsAllowed(arg)) return false;
                }
                type = type.GetGenericTypeDefinition();
                if (type == typeof(Nullable<>) || type.Namespace == "System.Collections.Generic") return true;
            }
            // Non-generic types, and generic definitions not accepted above, pass if they come
            // from the executing assembly, are primitives or enums, or are one of the listed
            // system value types.
            return type.Assembly == Assembly.GetExecutingAssembly() || type.IsPrimitive || type.IsEnum
                || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(Version);
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            if (serializedType.Assembly == Assembly.GetExecutingAssembly())
            {
                assemblyName = "RemoteConfiguration";
                typeName = serializedType.FullName;
            }
            else
            {
                assemblyName = serializedType.Assembly.FullName;
                typeName = serializedType.FullName;
            }
        }
    }
    /// <summary>
    /// With TypeNameHandling.All a $type entry is written for every object, which
    /// Deserialize(string) relies on to pick the concrete class; StringEnumConverter writes enums
    /// as their names.
    /// </summary>
    private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.StringEnumConverter() }, TypeNameHandling = TypeNameHandling.All, TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple, SerializationBinder = new RemoteMessageSerializationBinder() };
    public static Encoding Encoding
    {
        get
        {
            return Encoding.UTF8;
        }
    }
    internal static string Serialize(this IRemoteMessage msg)
    {
        return JsonConvert.SerializeObject(msg, _settings);
    }

    internal static byte[] SerializeToBytes(this IRemoteMessage msg)
    {
        // Bytes are produced and read back with the same UTF-8 Encoding property, so the byte and
        // string forms hold identical JSON.
        return Encoding.GetBytes(JsonConvert.SerializeObject(msg, _settings));
    }
    internal static IRemoteMessage Deserialize(string msg)
    {
        return JsonConvert.DeserializeObject<IRemoteMessage>(msg, _settings);
    }
    internal static T Deserialize<T>(string msg) where T : IRemoteMessage
    {
        return JsonConvert.DeserializeObject<T>(msg, _settings);
    }

    internal static T DeserializeBytes<T>(byte[] msg) where T : IRemoteMessage
    {
        return JsonConvert.DeserializeObject<T>(Encoding.GetString(msg), _settings);
    }
}
