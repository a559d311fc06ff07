/*
 * Implements the bot's chat commands against a BranchesQueueStorage. Each SlackCommands method
 * receives the whole tokenized message with the verb at index 0 and checks the token count. A
 * wrong count gives a failed SlackCommandResult holding a help text; otherwise the result succeeds
 * with a reply. FormatQueue turns the last dequeued job and the queued branches into bulleted
 * lines ending in "\n".
 */
using System.Collections.Generic;

using Codice.LogWrapper;
using System.Text;
using System;

namespace HalBot.Slack
{
    /// <summary>
    /// Holds an outcome and its text and cannot change once built; the private constructor leaves
    /// the two factory methods as the only way to create one, and Result holds either the reply or
    /// the error or help text.
    /// </summary>
    internal class SlackCommandResult
    {
        internal readonly bool Succeeded;
        internal readonly string Result;

        internal static SlackCommandResult BuildSucceeded(string result)
        {
            return new SlackCommandResult(result, true);
        }

        internal static SlackCommandResult BuildFailed(string result)
        {
            return new SlackCommandResult(result, false);
        }

        private SlackCommandResult(string message, bool succeeded)
        {
            Result = message;
            Succeeded = succeeded;
        }
    }

    internal static class SlackCommands
    {
        const string QUEUE_HELP =
            "`queue`       Shows the branches queued to be processed in HAL CI";

        const string PRIORIZE_HELP =
            "`emergency <tasknumber>`       Sets the <tasknumber> as an urgent task in the queue";

        const string REMOVE_HELP =
            "`remove <tasknumber>`       Remove the <tasknumber> from queue if it was queued before";

        const string PING_HELP =
            "`ping`        Returns a message to check if the bot is available\n" +
            "`ping help`   Shows this help";

        internal static SlackCommandResult GetQueue(string[] command, BranchesQueueStorage branchesQueue, string branchPrefix)
        {
            // Only the bare verb is accepted: "queue all" yields a failure with QUEUE_HELP, which
            // ProcessSlackMessage shows after its error sentence.
            if (command.Length != 1)
            {
                return SlackCommandResult.BuildFailed(QUEUE_HELP);
            }

            List<TrunkBot.Branch> queuedBranches = branchesQueue.GetQueuedBranches();

            // The reply is the current-job text followed by the queued-branches text, and each
            // ends in a newline.
            string resultMessage =
                FormatQueue.GetCurrentJobText(branchesQueue.GetLastDequeuedJob(), branchPrefix) +
                FormatQueue.GetQueuedBranchesText(queuedBranches, branchPrefix);

            return SlackCommandResult.BuildSucceeded(resultMessage);
        }

        internal static SlackCommandResult PrioritizeTask(string[] command, BranchesQueueStorage branchesQueue, string branchPrefix)
        {
            // Needs exactly the verb and one task number, as in "prio 123"; the number stays text
            // and is passed on with the branch prefix.
            if (command.Length != 2)
            {
                return SlackCommandResult.BuildFailed(PRIORIZE_HELP);
            }

            string taskNumber = command[1].Trim();

            branchesQueue.PrioritizeBranch(taskNumber, branchPrefix);

            // Replies "OK 123" without reading the queue back.
            return SlackCommandResult.BuildSucceeded("OK " + taskNumber);
        }

        internal static SlackCommandResult RemoveTask(string[] command, BranchesQueueStorage branchesQueue, string branchPrefix)
        {
            if (command.Length != 2)
            {
                return SlackCommandResult.BuildFailed(REMOVE_HELP);
            }

            string taskNumber = command[1].Trim();

            branchesQueue.RemoveBranchByTaskNumber(taskNumber, branchPrefix);

            // The queue is read again after the removal, so the reply lists its new contents.
            string resultMessage = string.Format(
                "OK, task [{0}] removed. Queue: {1}",
                taskNumber,
                FormatQueue.GetQueuedBranchesText(branchesQueue.GetQueuedBranches(), branchPrefix));

            return SlackCommandResult.BuildSucceeded(resultMessage);
        }

        internal static SlackCommandResult Ping(string[] command)
        {
            // Any extra token, not just "help", returns the help text, and it still counts as a
            // success.
            if (command.Length == 1)
            {
                return SlackCommandResult.BuildSucceeded(
                    string.Format("Well yes, I'm here! ({0})", DateTime.Now.ToShortTimeString()));
            }
            return SlackCommandResult.BuildSucceeded(PING_HELP);
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-SlackApp");

        private static class FormatQueue
        {
            internal static string GetCurrentJobText(BranchesQueueStorage.LastDequeuedJob lastDequeuedJob, string branchPrefix)
            {
                if (lastDequeuedJob == null)
                {
                    return "There is no current branch being processed.\n";
                }

                // The elapsed time runs from the dequeue time to the local time now; "hh" is the
                // TimeSpan's Hours component (0 to 23), so 3725 seconds shows as "01:02:05".
                TimeSpan ts = DateTime.Now - lastDequeuedJob.DequeuedTime;
                string elapsedTime = ts.ToString(@"hh\:mm\:ss");
                // A release job shows its name as it is; a branch job shows the task number that
                // ProductBranch.GetTaskNumber gives for the name and prefix, followed by the
                // comment and the owner.
                if (lastDequeuedJob.IsRelease)
                {
                    return string.Format(
                        "Now processing:\n* Release {0} - started {1}s ago.\n",
                        lastDequeuedJob.Name,
                        elapsedTime);
                }
                else
                {
                    return string.Format(
                        "Now processing:\n* {0} {1} ({2}) - started {3}s ago.\n",
                        ProductBranch.GetTaskNumber(lastDequeuedJob.Name, branchPrefix),
                        lastDequeuedJob.Comment,
                        lastDequeuedJob.Owner,
                        elapsedTime);
                }
            }

            internal static string GetQueuedBranchesText(List<TrunkBot.Branch> branches, string branchPrefix)
            {
                // A null list and an empty list both give the fixed no-branches line.
                if (branches == null || branches.Count == 0)
                {
                    return "There are no queued branches to be processed.\n";
                }

                StringBuilder queuedBranchesText = new StringBuilder();

                foreach (TrunkBot.Branch branch in branches)
                {
                    // Writes one line per branch, in the order given, as "* task comment (owner)".
                    queuedBranchesText.Append(
                        string.Format(
                            "* {0} {1} ({2})\n",
                            ProductBranch.GetTaskNumber(branch.FullName, branchPrefix),
                            branch.Comment,
                            branch.Owner));
                }

                return "The queued branches to be processed are:\n" +
                       queuedBranchesText?.ToString();
            }
        }
    }
}
