namespace Elravan.Network
{
    /// <summary>
    /// A header sent with a request.
    /// </summary>
    public class UrlRequestHeader
    {
        public UrlRequestHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
