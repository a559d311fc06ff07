/*
 * Builds and uses file-based channels between two processes, each identified by a string id that
 * names a pair of .in and .out files. Create and Connect pass the same two paths in swapped order,
 * pairing one side's writes with the other side's reads. A client sends a command line and gathers
 * reply lines until one whose command ends in "-cmdresult". Liveness is checked with a ping that
 * must be answered by "pong", and channels failing that check get their files deleted.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    public class ShellChannel
    {
        public class ChannelId
        {
            public ChannelId(string processId)
            {
                mChannelId = processId;
            }

            public string Get()
            {
                return mChannelId;
            }

            string mChannelId;
        }

        public static ProcessChannel Create(ChannelId id)
        {
            return ProcessChannel.Create(
                System.DateTime.Now,
                ShellChannelFile.In(id.Get()),
                ShellChannelFile.Out(id.Get()));
        }

        public static ProcessChannel Connect(ChannelId id)
        {
            return ProcessChannel.Create(
                System.DateTime.Now,
                ShellChannelFile.Out(id.Get()),
                ShellChannelFile.In(id.Get()));
        }

        public static void Delete(ChannelId id)
        {
            ShellChannelFile.Delete(id.Get());
        }

        /// <summary>
        /// Polls up to 30 times, 100 ms apart, about three seconds. The counter is incremented
        /// before each existence check, so files gone at the first check return true with 1, while
        /// files still present after 30 checks leave it at 31 and return false.
        /// </summary>
        public static bool WaitUntilChannelIsDeleted(ChannelId id)
        {
            int iterations = 0;

            while (iterations++ < 30 &&
                   ShellChannelFile.Exists(id.Get()))
            {
                Thread.Sleep(100);
            }

            return iterations < 30;
        }

        public static void WriteCommand(ProcessChannel channel, string command)
        {
            channel.WriteLine(new ProcessChannel.Line(command, string.Empty));
        }

        /// <summary>
        /// The counter adds 100 per empty poll and is never reset when a line arrives, so the limit
        /// covers all waiting: after 51 empty polls it reaches 5100 and returns false, leaving any
        /// lines gathered so far in response.
        /// </summary>
        public static bool ReadResponse(
            ProcessChannel channel,
            out string response)
        {
            int iterations = 0;
            response = string.Empty;
            ProcessChannel.Line line = null;

            while (true)
            {
                line = GetNextLine(channel);

                if (line == null)
                {
                    if (iterations > 5000)
                    {
                        return false;
                    }

                    Thread.Sleep(100);
                    iterations += 100;
                    continue;
                }

                // The result line ends the reply and is not added to it, so only the preceding
                // lines' ExtraInfo appears in response.
                if (line.Command.EndsWith("-cmdresult"))
                {
                    break;
                }

                response += line.ExtraInfo + System.Environment.NewLine;
            }

            return true;
        }

        public static bool TestConnection(ChannelId id)
        {
            // Only the first line read counts: any reply other than "pong", or none within 10
            // polls of 100 ms, gives false.
            using (var channel = ShellChannel.Connect(id))
            {
                if (channel == null)
                    return false;

                ShellChannel.WriteCommand(channel, "ping");

                var iterations = 0;

                while (iterations++ < 10)
                {
                    var line = ShellChannel.GetNextLine(channel);

                    if (line != null)
                    {
                        return line.Command.Equals("pong");
                    }

                    Thread.Sleep(100);
                }
            }

            return false;
        }

        /// <summary>
        /// Identifiers are taken from .in files only; one whose ChannelId cannot be built has its
        /// files deleted and is left out.
        /// </summary>
        public static List<ChannelId> GetAllChannels()
        {
            var result = new List<ChannelId>();

            var channels = ShellChannelFile.GetAllIdentifiers();
            foreach (var channel in channels)
            {
                try
                {
                    result.Add(new ChannelId(channel));
                }
                catch (System.Exception)
                {
                    ShellChannelFile.Delete(channel);
                    continue;
                }
            }

            return result;
        }

        public static void PurgeInactiveChannels()
        {
            var channels = GetAllChannels();
            foreach (var channel in channels)
            {
                // A peer that answers too slowly fails this check too, and its files are deleted
                // like those of a dead one.
                if (TestConnection(channel))
                {
                    continue;
                }

                Delete(channel);
            }
        }

        /// <summary>
        /// Returns null when the channel reports no new line, so callers can sleep and poll again.
        /// </summary>
        public static ProcessChannel.Line GetNextLine(ProcessChannel channel)
        {
            if (!channel.NewLine())
                return null;

            return channel.ReadLine();
        }
    }
}
