/*
 * Picks which running server process the shell connects to. Inactive channels are purged, then the
 * rest are listed. With none it reports and returns null. With one it connects straight away. With
 * several it prints a numbered menu, reads a choice, and gives one retry. The chosen channel's
 * description, fetched by sending "shellinfo" over the channel, is returned as the prompt text.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Loader.Shell
{
    static class SelectChannel
    {
        /// <summary>
        /// Stale channels are purged first so the count and menu below list only live servers.
        /// </summary>
        internal static ShellChannel.ChannelId FromUserInput(out string prompt)
        {
            ShellChannel.PurgeInactiveChannels();

            return GetChannelIdentifier(out prompt);
        }

        /// <summary>
        /// A null result means no server was chosen, and prompt is then empty. Callers must check
        /// for null before connecting.
        /// </summary>
        static ShellChannel.ChannelId GetChannelIdentifier(out string prompt)
        {
            List<ShellChannel.ChannelId> channels = ShellChannel.GetAllChannels();

            if (channels.Count == 0)
            {
                Console.WriteLine(LoaderLocalization.GetString(
                    LoaderLocalization.Name.NoProcessesFound));
                prompt = string.Empty;
                return null;
            }

            // A single server is chosen without asking the user.
            if (channels.Count == 1)
            {
                prompt = GetChannelDescription(channels[0]);
                Console.WriteLine(LoaderLocalization.GetString(
                    LoaderLocalization.Name.ShellConnecting, prompt));
                return channels[0];
            }

            Console.Write(BuildServerSelectionQuery(channels));

            string inputValue = Console.ReadLine();
            int selection;
            // A valid choice is a whole number from 1 to the channel count. Non-numeric text,
            // zero, or a number past the list all fail.
            bool isCorrectSelection = Int32.TryParse(inputValue, out selection) &&
                selection >= 1 && selection <= channels.Count;

            // Only one retry is allowed. Whatever is read here is checked again below.
            if (!isCorrectSelection)
            {
                Console.Write(LoaderLocalization.GetString(
                    LoaderLocalization.Name.PleaseEnterAValue, channels.Count));
                inputValue = Console.ReadLine();
            }

            isCorrectSelection = Int32.TryParse(inputValue, out selection) &&
                selection >= 1 && selection <= channels.Count;

            // A second bad entry ends the selection with an error message.
            if (!isCorrectSelection)
            {
                Console.WriteLine(LoaderLocalization.GetString(
                    LoaderLocalization.Name.InvalidChoice));
                prompt = string.Empty;
                return null;
            }

            // The menu numbers start at 1, so choice 2 picks channels[1].
            prompt = GetChannelDescription(channels[selection - 1]);
            Console.WriteLine(LoaderLocalization.GetString(
                LoaderLocalization.Name.ShellConnecting, prompt));
            return channels[selection - 1];
        }

        static string BuildServerSelectionQuery(List<ShellChannel.ChannelId> channels)
        {
            StringBuilder result = new StringBuilder();

            result.AppendFormat(LoaderLocalization.GetString(
                LoaderLocalization.Name.FoundServers, channels.Count));
            result.AppendLine();
            result.AppendLine();

            int i = 1;
            foreach (ShellChannel.ChannelId channelId in channels)
            {
                // Each menu line opens its own connection to get the description. The chosen
                // channel is asked again for its prompt, so it is queried twice.
                result.AppendFormat("{0}. {1}", i++, GetChannelDescription(channelId));
                result.AppendLine();
            }

            result.AppendLine();
            result.AppendFormat(LoaderLocalization.GetString(
                LoaderLocalization.Name.PleaseChooseAServer, channels.Count));

            return result.ToString();
        }

        /// <summary>
        /// Sends "shellinfo" over a short-lived connection and returns the reply with any trailing
        /// CR or LF characters trimmed, ready to use as a one-line prompt.
        /// </summary>
        static string GetChannelDescription(ShellChannel.ChannelId channelId)
        {
            using (ProcessChannel communicator = ShellChannel.Connect(channelId))
            {
                ShellChannel.WriteCommand(communicator, "shellinfo");

                string result;
                ShellChannel.ReadResponse(communicator, out result);
                return result.TrimEnd(Environment.NewLine.ToCharArray());
            }
        }
    }
}
