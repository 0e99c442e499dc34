using JsonFx.Json;

namespace Elravan.Network
{
    /// <summary>
    /// A form field whose value is an object written as JSON.
    /// </summary>
    public class HttpJson : IHttpField
    {
        public HttpJson(string name, object value)
        {
            Name = name;
            Value = JsonWriter.Serialize(value);
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
