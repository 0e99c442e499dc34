namespace Elravan.Network
{
    /// <summary>
    /// One field of a POST form.
    /// </summary>
    public interface IHttpField
    {
        string Name { get; }

        string Value { get; }
    }
}
