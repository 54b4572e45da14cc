using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RemoteConfiguration.RemoteMessages;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

internal static class RemoteMessageSerializer
{
    class MySerializationBinder : ISerializationBinder
    {
        public Type BindToType(string assemblyName, string typeName)
        {
            if (assemblyName.Equals("RemoteConfiguration"))
            {
                return Assembly.GetExecutingAssembly().GetType(typeName);
            }
            else
            {
                return Assembly.Load(assemblyName).GetType(typeName);
            }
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
    private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.StringEnumConverter() }, TypeNameHandling = TypeNameHandling.All, TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple, SerializationBinder = new MySerializationBinder() };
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
