namespace Elravan.Log
{
    /// <summary>
    /// The part of the client a log line comes from.
    /// </summary>
    public enum TagType
    {
        Logic,
        Network,
        Processing,
        SERVER_COMMAND,
    }
}
