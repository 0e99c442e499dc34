using JsonFx.Json;

namespace Elravan.Network
{
    /// <summary>
    /// A loader whose Data is the reply's body read as T.
    /// </summary>
    public class JsonLoader<T> : RequestLoader
    {
        public JsonLoader(string actionName, bool printLoadedData)
            : base(actionName, printLoadedData)
        {
        }

        /// <summary>
        /// The default of T until a body has arrived.
        /// </summary>
        public T Data
        {
            get { return RawData == null ? default(T) : JsonReader.Deserialize<T>(RawData); }
        }
    }
}
