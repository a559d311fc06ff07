/*
 * Pairs a configured network endpoint with the protocol server bound to it. Both are fixed at
 * construction and exposed as read-only fields.
 */
using PlasticPipe.PlasticProtocol.Server;

namespace Codice.CM.Server
{
    public class RunningSocketBasedServer
    {
        public readonly Configuration.NetworkConfiguration.EndPoint EndPoint;
        public readonly IPlasticProtocolServer Server;

        public RunningSocketBasedServer(
            Configuration.NetworkConfiguration.EndPoint endPoint,
            IPlasticProtocolServer server)
        {
            EndPoint = endPoint;
            this.Server = server;
        }
    }
}
