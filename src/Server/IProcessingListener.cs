/*
 * Listener called with the UrlType of a processing action.
 */
using Elravan.Network;

namespace Server
{
    public interface IProcessingListener
    {
        void ProcessingAction(UrlType type);
    }
}
