/*
 * Builds the human-readable texts sent when a task is merged or fails and when a release is
 * created or fails. Both nested channel classes turn the reason enums into a short phrase through
 * the shared GetReasonText overloads, so a wording change there reaches Slack and email alike. The
 * Slack texts also carry the processing time and are trimmed at the end, while the email texts are
 * multi-line, with a heading line, a blank line and then the body.
 */
using System;

namespace HalBot
{
    /// <summary>
    /// The texts of the notifications: Slack gets a short line with an emoji for the status,
    /// email a plain paragraph.
    /// </summary>
    internal static class PrettyNotification
    {
        internal enum TaskStatus
        {
            Successful,
            Failed
        }

        internal enum IntegratedReason
        {
            BuildSuccessful
        }

        internal enum FailedReason
        {
            Exception,
            BuildFailedOnCI
        }

        /// <summary>
        /// The argument is not read: BuildSuccessful is the only member of IntegratedReason, so
        /// every call gives the same phrase.
        /// </summary>
        internal static string GetReasonText(IntegratedReason reason)
        {
            return "the build succeeded";
        }

        internal static string GetReasonText(FailedReason reason)
        {
            switch (reason)
            {
                case FailedReason.BuildFailedOnCI:
                    return "the build failed";
                // FailedReason.Exception, and any value cast from an integer outside the enum,
                // land here.
                default:
                    return "an unexpected error happened";
            }
        }

        internal static class Slack
        {
            internal static string DecorateWithStatus(TaskStatus status, string text)
            {
                // Any status other than Successful, including an out-of-range value, gets the
                // cross mark.
                return (status == TaskStatus.Successful ? ":white_check_mark: " : ":x: ") + text;
            }

            internal static string ForIntegratedTask(
                IntegratedReason reason, string taskNumber, string taskTitle, string taskUrl,
                TimeSpan processingTime, string message)
            {
                // TrimEnd drops the trailing spaces left by an empty or null URL and message. For
                // example, ("42", "Fix", "", 01:05:03, "") gives "Task 42 - Fix merged (the build
                // succeeded) in 01:05:03.".
                return string.Format("Task {0} - {1} merged ({2}) in {3}. {4} {5}",
                    taskNumber, taskTitle, GetReasonText(reason),
                    FormatTime(processingTime), taskUrl, message).TrimEnd();
            }

            internal static string ForFailedTask(
                FailedReason reason, string taskNumber, string taskTitle, string taskUrl,
                TimeSpan processingTime, string message)
            {
                return string.Format("Task {0} - {1} failed ({2}) after {3}. {4} {5}",
                    taskNumber, taskTitle, GetReasonText(reason),
                    FormatTime(processingTime), taskUrl, message).TrimEnd();
            }

            internal static string ForSuccessfulRelease(
                string buildNumber, TimeSpan processingTime, string message)
            {
                // With an empty message the text ends right after the time, for example "Release 7
                // created in 00:12:30.".
                return string.Format("Release {0} created in {1}. {2}",
                    buildNumber, FormatTime(processingTime), message).TrimEnd();
            }

            internal static string ForFailedRelease(
                FailedReason reason, string buildNumber, TimeSpan processingTime, string message)
            {
                return string.Format("Release {0} failed ({1}) after {2}. {3}",
                    buildNumber, GetReasonText(reason), FormatTime(processingTime), message).TrimEnd();
            }

            static string FormatTime(TimeSpan time)
            {
                // The "hh" format covers only the hours part, so whole days are dropped: 25 hours
                // formats as "01:00:00".
                return time.ToString(@"hh\:mm\:ss");
            }
        }

        internal static class Email
        {
            internal static string ForIntegratedTask(
                IntegratedReason reason, string taskNumber, string taskTitle, string taskUrl,
                string message)
            {
                // {1} is the newline, so the first line works as a heading followed by a blank
                // line. There is no trimming here, so an empty message leaves the text ending in a
                // newline.
                return string.Format(
                    "Task {0} merged{1}{1}The task {0} - {2} was merged: {3}.{1}{4}{1}{5}",
                    taskNumber, Environment.NewLine, taskTitle, GetReasonText(reason),
                    taskUrl, message);
            }

            internal static string ForFailedTask(
                FailedReason reason, string taskNumber, string taskTitle, string taskUrl,
                string message)
            {
                return string.Format(
                    "Task {0} failed{1}{1}The task {0} - {2} was not merged: {3}.{1}{4}{1}{5}",
                    taskNumber, Environment.NewLine, taskTitle, GetReasonText(reason),
                    taskUrl, message);
            }

            internal static string ForSuccessfulRelease(string buildNumber, string message)
            {
                // The release email states no reason, unlike the failed-release text.
                return string.Format(
                    "Release {0} created{1}{1}The release {0} was built and published.{1}{2}",
                    buildNumber, Environment.NewLine, message);
            }

            internal static string ForFailedRelease(
                FailedReason reason, string buildNumber, string message)
            {
                return string.Format(
                    "Release {0} failed{1}{1}The release {0} was not created: {2}.{1}{3}",
                    buildNumber, Environment.NewLine, GetReasonText(reason), message);
            }
        }
    }
}
