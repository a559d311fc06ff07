using System;
using System.IO;
using System.Threading;

using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;
using Xunit;

namespace Server.Tests.Start
{
    public class ShellTests
    {
        [Fact]
        public void ShellSendsTheTypedCommandsToTheRunningServerAndPrintsItsAnswers()
        {
            ShellChannel.ChannelId id = new ShellChannel.ChannelId("test-" + Guid.NewGuid().ToString("N"));

            using (ProcessChannel server = ShellChannel.Create(id))
            {
                bool bStop = false;
                Thread serverThread = new Thread(() => Answer(server, ref bStop));
                serverThread.IsBackground = true;
                serverThread.Start();

                TextReader oldIn = Console.In;
                TextWriter oldOut = Console.Out;
                StringWriter output = new StringWriter();

                try
                {
                    Console.SetIn(new StringReader("gcinfo\nexit\n"));
                    Console.SetOut(output);

                    Assert.Equal(0, Codice.CM.Loader.Shell.Shell.Run());
                }
                finally
                {
                    Console.SetIn(oldIn);
                    Console.SetOut(oldOut);
                    bStop = true;
                    serverThread.Join();
                    ShellChannel.Delete(id);
                }

                Assert.Contains("test server", output.ToString());
                Assert.Contains("Gen0 collections: 1", output.ToString());
            }
        }

        /// <summary>
        /// The server's end of the channel, as its shell reader answers: "pong" to a ping, and
        /// "-ack" lines closed by a "-cmdresult" line to any other command.
        /// </summary>
        static void Answer(ProcessChannel channel, ref bool bStop)
        {
            while (!Volatile.Read(ref bStop))
            {
                ProcessChannel.Line line = ShellChannel.GetNextLine(channel);

                if (line == null)
                {
                    Thread.Sleep(20);
                    continue;
                }

                if (line.Command == "ping")
                {
                    Write(channel, line, "pong", null);
                    continue;
                }

                Write(channel, line, line.Command + "-ack",
                    line.Command == "shellinfo" ? "test server" : "Gen0 collections: 1");
                Write(channel, line, line.Command + "-cmdresult", "0");
            }
        }

        static void Write(
            ProcessChannel channel, ProcessChannel.Line line, string command, string extraInfo)
        {
            channel.WriteLine(new ProcessChannel.Line
            {
                Id = line.Id,
                Timestamp = DateTime.Now,
                Command = command,
                ExtraInfo = extraInfo
            });
        }
    }
}
