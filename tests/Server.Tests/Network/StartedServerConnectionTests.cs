using System;
using System.Net.Sockets;

using Codice.CM.Interfaces;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Network
{
    // The started server's listener, reached through its protocol port on 127.0.0.1.
    [Collection("Server")]
    public class StartedServerConnectionTests
    {
        public StartedServerConnectionTests(StartedServer server)
        {
            mServer = server;
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { 0xFF, 0x01, 0x02 })]
        public void ConnectionDroppedMidRequestLeavesTheServerServing(byte[] partialRequest)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", mServer.Port))
                client.GetStream().Write(partialRequest, 0, partialRequest.Length);

            Assert.True(mServer.Remote<IRepositoryHandler>().CheckConnection());
        }

        readonly StartedServer mServer;
    }
}
