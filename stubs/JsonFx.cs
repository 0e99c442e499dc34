// Stand-in for JsonFx.Json, which NuGet does not serve: the calls this library makes, handed on to
// Newtonsoft.Json. A property's [JsonName] gives its JSON name, and an enum is read from its
// number or from its name in any case.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace JsonFx.Json
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonNameAttribute : Attribute
    {
        public JsonNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public static class JsonReader
    {
        /// <summary>
        /// A JSON object comes back as Dictionary&lt;string, object&gt;, an array as object[], and a
        /// value as string, long, double, bool or null.
        /// </summary>
        public static object Deserialize(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return ToPlain(JToken.ReadFrom(reader));
            }
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, JsonWriter.Settings);
        }

        /// <summary>
        /// Reads a value, such as a dictionary from Deserialize, as T.
        /// </summary>
        public static T CoerceType<T>(object value)
        {
            var serializer = JsonSerializer.Create(JsonWriter.Settings);
            return JToken.FromObject(value, serializer).ToObject<T>(serializer);
        }

        private static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JTokenType.Array:
                    return token.Select(ToPlain).ToArray();
                default:
                    return ((JValue)token).Value;
            }
        }
    }

    public static class JsonWriter
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new JsonNameResolver(),
            DateParseHandling = DateParseHandling.None,
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        private class JsonNameResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var name = member.GetCustomAttribute<JsonNameAttribute>();
                if (name != null)
                {
                    property.PropertyName = name.Name;
                }
                return property;
            }
        }
    }
}
