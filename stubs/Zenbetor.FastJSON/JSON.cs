// Stand-in for the Zenbetor.FastJSON library: only the members DefaultWSClient calls,
// handing the work on to Newtonsoft.Json.
using System;
using Newtonsoft.Json;

namespace Zenbetor.FastJSON
{
    /// <summary>
    /// Serializer options. UseExtensions writes and reads type names ($type); SerializeNullValues
    /// writes null members; UseUTCDateTime writes dates as UTC. EnableAnonymousTypes and
    /// UsingGlobalTypes are kept for the callers and change nothing here.
    /// </summary>
    public sealed class JSONParameters
    {
        public bool UseExtensions = true;
        public bool SerializeNullValues = true;
        public bool EnableAnonymousTypes = false;
        public bool UsingGlobalTypes = true;
        public bool UseUTCDateTime = true;

        internal JsonSerializerSettings ToSettings()
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = UseExtensions ? TypeNameHandling.Objects : TypeNameHandling.None,
                NullValueHandling = SerializeNullValues ? NullValueHandling.Include : NullValueHandling.Ignore,
                DateTimeZoneHandling = UseUTCDateTime ? DateTimeZoneHandling.Utc : DateTimeZoneHandling.Local,
            };
        }
    }

    public static class JSON
    {
        public static string ToJSON(object obj, JSONParameters param)
        {
            return JsonConvert.SerializeObject(obj, param.ToSettings());
        }

        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static object ToObject(string json, Type type, JSONParameters param)
        {
            return JsonConvert.DeserializeObject(json, type, param.ToSettings());
        }

        /// <summary>A copy of the object of the same type, made by a round trip through JSON.</summary>
        public static object DeepCopy(object obj)
        {
            return obj == null ? null : JsonConvert.DeserializeObject(JsonConvert.SerializeObject(obj), obj.GetType());
        }
    }
}
