/*
 * Opens the shell channel that the server started inside the test process listens on. It sends
 * "shellinfo" and expects the reply to name the server's port.
 */
using System;

using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // The started server reads shell commands from the channel named after its process.
    [Collection("Server")]
    public class ShellCommandTests
    {
        public ShellCommandTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void RunningServerAnswersShellInfoWithItsPort()
        {
            // The channel id is this process's id, because the started server runs in the test
            // process itself.
            ShellChannel.ChannelId id = new ShellChannel.ChannelId(Environment.ProcessId.ToString());

            using (ProcessChannel channel = ShellChannel.Connect(id))
            {
                ShellChannel.WriteCommand(channel, "shellinfo");

                // ReadResponse returns false when no reply comes; the reply must contain ":"
                // followed by the port.
                Assert.True(ShellChannel.ReadResponse(channel, out string response));
                Assert.Contains(":" + mServer.Port, response);
            }
        }

        readonly StartedServer mServer;
    }
}
