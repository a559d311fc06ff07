/*
 * Declares the call that sends a request message to a server method and fills a response object
 * supplied by the caller, plus sent and received byte counts.
 */
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public interface IInvokeMethod
    {
        void Invoke(
           PlasticServer server,
           PlasticMethods method,
           INetworkMessage msg,
           INetworkMessage response);

        ulong GetSentBytes();

        ulong GetRecvBytes();
    }
}
