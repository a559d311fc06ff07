/*
 * Serializes a GitCommit into the text body of a Git commit object and hands it to a
 * MemoryObjectBuilder, which hashes, compresses and stores it and returns the object id. GetData
 * writes the lines in the order Git expects: tree, then a parent line for the parent and one for
 * each merge, then author, committer, a blank line and the message. The tree id comes from the
 * caller, so the tree object must be built before the commit that names it.
 */
using System;
using System.Text;
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class CommitBuilder
    {
        /// <summary>
        /// The epoch is rebuilt from its parts, giving a DateTime of Unspecified kind. DateTime
        /// subtraction ignores Kind and compares ticks only, so the UTC values passed to
        /// GetUnixTimestampFormat line up with it.
        /// </summary>
        static DateTime UNIX_EPOCH = new DateTime(
            DateTime.UnixEpoch.Year, 
            DateTime.UnixEpoch.Month, 
            DateTime.UnixEpoch.Day, 
            DateTime.UnixEpoch.Hour, 
            DateTime.UnixEpoch.Minute, 
            DateTime.UnixEpoch.Second
        );


        public CommitBuilder(MemoryObjectBuilder objBuilder)
        {
            mBuilder = objBuilder;
        }

        public ObjectId Build(GitCommit commit, string tree)
        {
            byte[] data = GetData(commit, tree);

            // The length passed is the UTF-8 byte count, not the character count, because it goes
            // into the hashed object header.
            return mBuilder.WriteObject(GitObjectType.Commit, data, data.Length);
        }

        byte[] GetData(GitCommit commit, string tree)
        {
            var data = new StringBuilder();

            WriteTree(data, tree);
            WriteParent(data, commit.Parent);
            // Merges go through WriteParent, so each one becomes an extra parent line after the
            // first parent, and null or NO_REVISION entries are dropped.
            WriteMerges(data, commit.Merges);
            WriteAuthor(data, AUTHOR, commit.AuthorInfo);
            // The committer falls back to the author when none was set, so both lines are always
            // written.
            WriteAuthor(data, COMMITTER, (commit.CommitterInfo != null ? commit.CommitterInfo : commit.AuthorInfo));
            WriteComment(data, commit.Comment);

            return Encoding.UTF8.GetBytes(data.ToString());
        }

        void WriteTree(StringBuilder data, string tree)
        {
            WriteRevision(data, TREE, tree);
        }

        void WriteParent(StringBuilder data, string parent)
        {
            // A commit with no parent, such as a root commit, gets no parent line at all.
            if (parent == null || parent == ForeignRevision.NO_REVISION)
                return;
            WriteRevision(data, PARENT, parent);
        }

        void WriteMerges(StringBuilder data, IEnumerable<string> merges)
        {
            if (merges == null)
                return;

            foreach (string merge in merges)
            {
                WriteParent(data, merge);
            }
        }

        void WriteRevision(StringBuilder data, string key, string id)
        {
            data.AppendFormat("{0} {1}\n", key, id);
        }

        void WriteAuthor(StringBuilder data, string key, GitCommit.UserInfo userInfo)
        {
            // The Unix epoc time is the number of seconds since Jan 1st 1970 UTC.
            // TotalSeconds returns the total seconds as a double (see https://learn.microsoft.com/en-us/dotnet/api/system.timespan.totalseconds?view=net-10.0#system-timespan-totalseconds)
            long unixTs = GetUnixTimestampFormat(userInfo.Timestamp.UtcDateTime);
            string tz = GetTimeZone(userInfo.Timestamp);

            string user = userInfo.Name;
            // Only a null email gets the name-based fallback. The GitCommit constructor stores an
            // empty email, which is written as "<>".
            string email = userInfo.Email != null ? userInfo.Email : user + "@.(none)";

            // Example: name N, email E, 86400 seconds past the epoch and offset -05:30 give
            // "author N <E> 86400 -0530".
            data.AppendFormat("{0} {1} <{2}> {3} {4}\n", key, user, email, unixTs, tz);
        }

        void WriteComment(StringBuilder data, string comment)
        {
            // The blank line separates the headers from the message. No newline is added after the
            // message.
            data.AppendFormat("\n{0}", comment);
        }

        string GetTimeZone(DateTimeOffset timestamp)
        {
            TimeSpan offset = timestamp.Offset;

            // The sign comes from the whole offset, so a zero offset yields "+0000".
            char sign = offset.Ticks < 0 ? '-' : '+';

            // Hours and minutes are taken as absolute values: an offset of -05:30 gives 5 and 30,
            // formatted as "-0530".
            int hours = Math.Abs(offset.Hours);
            int minutes = Math.Abs(offset.Minutes);

            return string.Format("{0}{1:D2}{2:D2}", sign, hours, minutes);
        }

        long GetUnixTimestampFormat(DateTime timestamp)
        {
            // The cast truncates fractional seconds, so 1970-01-02 00:00:30.9 UTC gives 86430.
            return (long)timestamp.Subtract(UNIX_EPOCH).TotalSeconds;
        }

        MemoryObjectBuilder mBuilder;

        const string AUTHOR = "author";
        const string COMMITTER = "committer";
        const string TREE = "tree";
        const string PARENT = "parent";
    }
}
