using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Sends one method call and fills the response.
    /// </summary>
    public interface IClientTransport
    {
        /// <summary>
        /// The response message is passed in and filled by the call, not returned.
        /// </summary>
        void InvokeMethod(
           PlasticServer server,
           PlasticMethods method,
           Messages.INetworkMessage msg,
           Messages.INetworkMessage response);

        ulong GetSentBytes();

        ulong GetRecvBytes();
    }
}
