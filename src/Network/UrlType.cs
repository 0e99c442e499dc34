namespace Elravan.Network
{
    /// <summary>
    /// The server actions; IHttpRequestHelper.GetUrl turns each into its address.
    /// </summary>
    public enum UrlType
    {
        Register,
        Version,
        CreateLink,
        CheckLink,
        GetLinks,
        LinkUsers,
        ReadPlayerInfo,
        ReadPrivateInfo,
        STATUS,
        Payment,
        ZENDESK_FIELD_OPTIONS,
        Init,
        Batch,
        Switch,
        ServerCommand,

        /// <summary>
        /// The same action as Switch, under the name SwitchRequest uses.
        /// </summary>
        SWITCH = Switch,
    }
}
