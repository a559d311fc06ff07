/*
 * Runs a second server with a supervisor channel made of two files and checks its answers. Send
 * appends one serialized line to the input file, and WaitFor polls the output file until a line
 * passes the test's predicate. The steps run in order: a ping, then a connection that sends one
 * byte and stalls, then a shutdown. Each step waits for its own answer before the next starts, so
 * the assertions run only once all three answers are in. Answers are matched by the id of the line
 * Send returned, except the stuck-thread report, which is matched by its command.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using Codice.CM.Server.WatchDog;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // The supervisor's channel, opened by the start from --watchdogin/--watchdogout: the server
    // answers its commands and writes out the problems it sees.
    [Collection("Server")]
    public class WatchdogTests
    {
        // A request left half sent holds a worker thread: with no second allowed, the problem
        // watch asks the supervisor for that thread's stack. The server answers a ping, and
        // acknowledges a shutdown before it prepares for it.
        [Fact]
        public void TheServerAnswersItsSupervisorAndReportsAStuckThread()
        {
            // A fresh folder for each run under the temp folder; the finally deletes it with
            // everything in it.
            string dir = Path.Combine(Path.GetTempPath(), "watchdog-" + Guid.NewGuid().ToString("N"));
            string input = Path.Combine(dir, "in");
            string output = Path.Combine(dir, "out");
            try
            {
                // Both channel paths are given before either file exists: Send's first append
                // creates the input file.
                using (SecondServer server = new SecondServer(
                    "<SecondsToConsiderThreadStuck>0</SecondsToConsiderThreadStuck>", null,
                    "--watchdogin=" + input, "--watchdogout=" + output))
                {
                    ProcessChannel.Line ping = Send(input, "ping", string.Empty);
                    ProcessChannel.Line pong = WaitFor(output, l => l.Id == ping.Id);

                    ProcessChannel.Line stuck;
                    using (TcpClient client = new TcpClient("127.0.0.1", server.Port))
                    {
                        // One byte is less than a whole request, so the worker reading it waits
                        // for more while the client stays open. The report is awaited inside the
                        // using so the connection is not closed first.
                        client.GetStream().WriteByte(1);
                        stuck = WaitFor(output, l => l.Command == "logthreadstacks");
                    }

                    // The shutdown's argument is the string "0"; its answer is awaited by id, like
                    // the ping's.
                    ProcessChannel.Line shutdown = Send(input, "shutdown", "0");
                    ProcessChannel.Line ack = WaitFor(output, l => l.Id == shutdown.Id);

                    Assert.Equal("pong", pong.Command);
                    Assert.StartsWith("Last hour: ", pong.ExtraInfo);
                    // The report's extra info is one or more thread ids separated by spaces; each
                    // must parse as an int above zero, and one that doesn't parse fails the test
                    // with a format error.
                    Assert.All(stuck.ExtraInfo.Split(' '), id => Assert.True(int.Parse(id) > 0));
                    Assert.Equal("shutdown-ack", ack.Command);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Opened for append with read-write sharing, so the file can be created here while the
        /// server also holds it open. The line is returned so the caller can match the answer by
        /// its Id.
        /// </summary>
        static ProcessChannel.Line Send(string input, string command, string extraInfo)
        {
            ProcessChannel.Line line = new ProcessChannel.Line(command, extraInfo);
            using (StreamWriter writer = new StreamWriter(new FileStream(
                input, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                writer.WriteLine(ProcessChannel.LineParser.Serialize(line));
            return line;
        }

        static ProcessChannel.Line WaitFor(string output, Func<ProcessChannel.Line, bool> match)
        {
            // Up to 300 passes with a 100 ms sleep after each pass that finds nothing: about 30
            // seconds before the timeout.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                string text;
                using (StreamReader reader = new StreamReader(new FileStream(
                    output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    text = reader.ReadToEnd();
                // The whole file is read again on each pass and split on '\n', and a trailing '\r'
                // is trimmed. Null parse results are skipped, and the first matching line from the
                // top is returned.
                ProcessChannel.Line line = text.Split('\n')
                    .Select(l => ProcessChannel.LineParser.Deserialize(l.TrimEnd('\r')))
                    .FirstOrDefault(l => l != null && match(l));
                if (line != null)
                    return line;
            }
            throw new TimeoutException("No such line on the watchdog channel");
        }
    }
}
