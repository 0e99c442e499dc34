namespace Elravan.Network
{
    /// <summary>
    /// A loader that keeps the reply as text only.
    /// </summary>
    public class RawLoader : RequestLoader
    {
        public RawLoader(string actionName, bool printLoadedData)
            : base(actionName, printLoadedData)
        {
        }
    }
}
