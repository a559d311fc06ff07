using System;
using System.Net.Sockets;
using System.Threading;

using Codice.CM.Interfaces;
using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Network
{
    // The network control pauses and restarts the listeners: the shell's netpause and netrestart,
    // sent through the started server's shell channel, on its TCP listener, and a second server's
    // UDT listener.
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

        [Fact]
        public void NetworkControlPausesAndRestartsTheUdtListener()
        {
            int udtPort = StartedServer.FreePort();
            using (SecondServer server = new SecondServer(extraArgs: "--udtport=" + udtPort))
            {
                Type networkControl = server.Assembly.GetType("PlasticPipe.Server.NetworkControl");
                // The UDT stand-in carries the stream over TCP on the UDT port.
                Assert.True(Connects(udtPort));

                networkControl.GetMethod("PauseNetwork").Invoke(null, null);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", udtPort));

                networkControl.GetMethod("RestartNetwork").Invoke(null, null);
                // The new accept thread listens a moment after the restart returns.
                Assert.True(SpinWait.SpinUntil(() => Connects(udtPort), 5000));
            }
        }

        static bool Connects(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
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
