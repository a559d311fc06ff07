using System;
using System.Net.Sockets;

using Codice.CM.Interfaces;
using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Network
{
    // The shell's netpause and netrestart, sent through the started server's shell channel, act
    // on its TCP listener.
    [Collection("Server")]
    public class NetworkControlTests
    {
        public NetworkControlTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void NetPauseRefusesNewConnectionsAndNetRestartServesAgain()
        {
            TcpClient open = new TcpClient("127.0.0.1", mServer.Port) { ReceiveTimeout = 10000 };
            try
            {
                Assert.Equal("OK", Send("netpause"));

                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", mServer.Port));
                // The connection taken before the pause is closed by the server.
                Assert.Equal(0, open.GetStream().Read(new byte[1], 0, 1));
            }
            finally
            {
                open.Dispose();
                Send("netrestart");
            }

            Assert.True(mServer.Remote<IRepositoryHandler>().CheckConnection());
        }

        static string Send(string command)
        {
            ShellChannel.ChannelId id = new ShellChannel.ChannelId(Environment.ProcessId.ToString());

            using (ProcessChannel channel = ShellChannel.Connect(id))
            {
                ShellChannel.WriteCommand(channel, command);

                Assert.True(ShellChannel.ReadResponse(channel, out string response));
                return response.Trim();
            }
        }

        readonly StartedServer mServer;
    }
}
