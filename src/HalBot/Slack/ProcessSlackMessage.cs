/*
 * Turns the text of a Slack message addressed to the bot into a reply string. ProcessMessage
 * strips the bot mention, splits the rest on spaces and dispatches on the first word to
 * SlackCommands. It then converts the SlackCommandResult into text, prefixing failures with an
 * error sentence. It returns null when the user is missing.
 */
using Codice.LogWrapper;

namespace HalBot.Slack
{
    internal static class ProcessSlackMessage
    {
        internal static string ProcessMessage(
            string user, string text, string botUid, BranchesQueueStorage branchesQueue, string plasticBranchPrefix)
        {
            if (string.IsNullOrEmpty(user))
            {
                return null;
            }

            // Removes every "<@botUid>" occurrence, so "<@U1> queue" becomes " queue"; the split
            // below drops the empty pieces left by leading or repeated spaces.
            string messageWithoutMention = GetMessageWithoutMention(text, botUid);

            string[] command = messageWithoutMention.Split(
                new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

            if (command.Length == 0)
            {
                return "Sorry, I can't help you";
            }

            SlackCommandResult result;
            try
            {
                // Matching is case-insensitive after lowercasing, and "prio"/"prioritize" and
                // "rm"/"remove" are aliases; an unknown verb returns the apology without building
                // a result.
                switch (command[0].Trim().ToLower())
                {
                    case "queue":
                        result = SlackCommands.GetQueue(command, branchesQueue, plasticBranchPrefix);
                        break;
                    case "prio":
                    case "prioritize":
                        result = SlackCommands.PrioritizeTask(command, branchesQueue, plasticBranchPrefix);
                        break;
                    case "rm":
                    case "remove":
                        result = SlackCommands.RemoveTask(command, branchesQueue, plasticBranchPrefix);
                        break;
                    case "ping":
                        result = SlackCommands.Ping(command);
                        break;
                    default:
                        return "Sorry, I can't help you";
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from a command becomes a failed result that carries only its
                // message, so the user sees it after the error prefix while the stack trace goes
                // to the debug log.
                result = SlackCommandResult.BuildFailed(ex.Message);
                mLog.ErrorFormat("Error processing '{0}'. {1}", text, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }

            if (!result.Succeeded)
            {
                return "There was an error processing your request: " + result.Result;
            }

            return result.Result;
        }

        static string GetMessageWithoutMention(string message, string userId)
        {
            return message.Replace(string.Format("<@{0}>", userId), string.Empty);
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-SlackApp");
    }
}
