/*
 * Packs a Git commit's author and committer identity into one '|'-separated string of eight
 * fields: name, email, timestamp ticks and offset ticks for each. Parse writes such a string back
 * onto a commit.
 */
using System;
using System.Text;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class CommitAttributesParser
    {
        internal static string ToString(GitCommit commit)
        {
            StringBuilder data = new StringBuilder();

            data.Append(commit.AuthorInfo.Name);
            data.Append(SEPARATOR);
            data.Append(commit.AuthorInfo.Email);
            data.Append(SEPARATOR);
            // Ticks keep the full timestamp precision. The offset is stored separately so the
            // original time zone survives; for example, +02:00 is written as 72000000000.
            data.Append(commit.AuthorInfo.Timestamp.Ticks);
            data.Append(SEPARATOR);
            data.Append(commit.AuthorInfo.Timestamp.Offset.Ticks);
            data.Append(SEPARATOR);

            data.Append(commit.CommitterInfo.Name);
            data.Append(SEPARATOR);
            data.Append(commit.CommitterInfo.Email);
            data.Append(SEPARATOR);
            data.Append(commit.CommitterInfo.Timestamp.Ticks);
            data.Append(SEPARATOR);
            data.Append(commit.CommitterInfo.Timestamp.Offset.Ticks);

            return data.ToString();
        }

        internal static void Parse(string data, GitCommit commit)
        {
            string[] items = data.Split(SEPARATOR);

            // Any other count is ignored and leaves the commit unchanged. This includes a name or
            // email that itself contains the separator and so splits into more than eight items.
            if (items.Length != 8)
                return;

            commit.SetAuthorInfo(
                items[0],
                items[1],
                ParseDateTimeOffset(items[2], items[3]));

            commit.SetCommitterInfo(
                items[4],
                items[5],
                ParseDateTimeOffset(items[6], items[7]));
        }

        static DateTimeOffset ParseDateTimeOffset(string dateTimeTicks, string offsetTicks)
        {
            return new DateTimeOffset(
                long.Parse(dateTimeTicks),
                new TimeSpan(long.Parse(offsetTicks)));
        }

        const char SEPARATOR = '|';
    }
}
