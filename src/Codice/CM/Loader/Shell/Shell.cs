/*
 * Runs an interactive loop that reads commands from the console and handles exit, connect and htop
 * itself. Every other command, help included after its local text is printed, goes to the server
 * over a new process channel. The only state kept between iterations is the channel id and prompt
 * from the last selection. For each forwarded command a channel is opened, one line is written,
 * and response chunks are read until the server marks the response complete or the user stops
 * waiting. After a shutdown is delivered, the loop waits for the server to delete its channel and
 * then ends.
 */
using System;

using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;

namespace Codice.CM.Loader.Shell
{
    /// <summary>
    /// The "shell" subcommand: attaches to a running server through its file channel
    /// (ShellChannel) and sends it the commands typed by the user, one per line.
    /// </summary>
    static class Shell
    {
        internal static int Run()
        {
            string prompt;
            // A null id means no server was selected, and the subcommand ends with exit code 1
            // before any prompt is shown.
            ShellChannel.ChannelId channelId = SelectChannel.FromUserInput(out prompt);

            if (channelId == null)
                return 1;

            while (true)
            {
                Console.Write("{0}> ", prompt);
                string input = Console.ReadLine();

                // ReadLine returns null at the end of input, such as a closed pipe or an
                // end-of-file key, and that ends the shell with 0.
                if (input == null)
                    return 0;

                input = input.Trim();

                if (input.Length == 0)
                    continue;

                // Only the first space splits the input: "trace on  x" gives command "trace" and
                // extraInfo "on  x". The switch below compares the command case-sensitively, so
                // "Exit" is sent to the server.
                string command = GetCommand(input, out string extraInfo);

                switch (command)
                {
                    case "exit":
                        return 0;

                    case "connect":
                        // The old id is overwritten before the check, so a failed reselection ends
                        // the shell with 1 instead of going back to the previous server.
                        channelId = SelectChannel.FromUserInput(out prompt);
                        if (channelId == null)
                            return 1;
                        continue;

                    case "help":
                        Console.WriteLine(LoaderLocalization.GetString(
                            LoaderLocalization.Name.ShellHelp));
                        Console.WriteLine(LoaderLocalization.GetString(
                            LoaderLocalization.Name.ServerCommands));
                        // break, not continue: after the local help text, "help" also falls
                        // through to SendCommand, so the server's own command list follows.
                        break;

                    case "htop":
                        // htop drives its own channel and skips SendCommand through the continue
                        // below.
                        RunHtop(channelId, prompt);
                        continue;
                }

                // False only when no channel could be opened; Connect has already printed the
                // message.
                if (!SendCommand(channelId, prompt, command, extraInfo))
                    continue;

                // Only a shutdown that was actually delivered waits for the channel to disappear.
                if (command != "shutdown")
                    continue;

                // A timeout only prints a notice; the shell still exits with 0.
                if (!ShellChannel.WaitUntilChannelIsDeleted(channelId))
                {
                    Console.WriteLine(LoaderLocalization.GetString(
                        LoaderLocalization.Name.TimeoutWaitingChannelShutdown));
                }
                return 0;
            }
        }

        static string GetCommand(string input, out string extraInfo)
        {
            int separator = input.IndexOf(' ');

            if (separator < 0)
            {
                extraInfo = string.Empty;
                return input;
            }

            extraInfo = input.Substring(separator + 1).Trim();
            return input.Substring(0, separator);
        }

        /// <summary>
        /// Opens a fresh channel for this one command and disposes it afterwards. Returns true once
        /// the output is printed, even if the user gave up before the response was complete.
        /// </summary>
        static bool SendCommand(
            ShellChannel.ChannelId channelId,
            string prompt,
            string command,
            string extraInfo)
        {
            ProcessChannel channel = Connect(channelId, prompt);

            if (channel == null)
                return false;

            using (channel)
            {
                channel.WriteLine(new ProcessChannel.Line(command, extraInfo));

                string output = string.Empty;

                while (true)
                {
                    string response;
                    bool bCompleted = ShellChannel.ReadResponse(channel, out response);
                    // Chunks accumulate and nothing is printed until the loop ends, so partial
                    // output appears only all at once.
                    output += response;

                    if (bCompleted)
                        break;

                    // Which question is asked depends on whether the last read brought any text.
                    if (!KeepWaiting(response.Length > 0 ?
                            LoaderLocalization.Name.ShellReceivedPartialResponse :
                            LoaderLocalization.Name.ShellReceivedNoResponse))
                        break;
                }

                Console.Write(output);
                return true;
            }
        }

        static void RunHtop(ShellChannel.ChannelId channelId, string prompt)
        {
            ProcessChannel channel = Connect(channelId, prompt);

            if (channel == null)
                return;

            using (channel)
            {
                Htop.Htop.Run(channel);
            }
        }

        /// <summary>
        /// A null channel and an exception lead to the same console message; the exception text is
        /// only logged at debug level.
        /// </summary>
        static ProcessChannel Connect(ShellChannel.ChannelId channelId, string prompt)
        {
            try
            {
                ProcessChannel result = ShellChannel.Connect(channelId);

                if (result != null)
                    return result;
            }
            catch (Exception e)
            {
                mLog.DebugFormat("Unable to connect to the shell channel: {0}", e.Message);
            }

            Console.WriteLine(LoaderLocalization.GetString(
                LoaderLocalization.Name.ShellCouldNotConnect, prompt));
            return null;
        }

        static bool KeepWaiting(LoaderLocalization.Name question)
        {
            Console.Write(LoaderLocalization.GetString(question));

            string answer = Console.ReadLine();

            if (answer == null)
                return false;

            answer = answer.Trim();
            // An empty answer counts as yes, and so does "y" or "Y". Anything else counts as no,
            // including "yes" and end of input.
            return answer.Length == 0 ||
                answer.Equals("y", StringComparison.OrdinalIgnoreCase);
        }

        static readonly ILog mLog = LogManager.GetLogger("Shell");
    }
}
