using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Server side of one handler: it claims a set of methods, reads each request from the reader,
    /// calls the handler and returns the response message to write.
    /// </summary>
    public interface IStub
    {
        bool Handles(PlasticMethods method);

        /// <summary>
        /// Calls finished.Notify once the whole request has been read, before the handler runs.
        /// </summary>
        INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished);
    }
}
