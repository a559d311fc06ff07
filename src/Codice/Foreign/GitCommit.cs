/*
 * Mutable commit description read by CommitBuilder. It holds the revision, parent and message, the
 * merge parents, and author and optional committer data, each as a UserInfo with name, email and
 * an offset timestamp. The constructor sets only the author's name and time, with an empty email.
 * SetAuthorInfo and SetCommitterInfo replace that data, and Clear drops every field so the
 * instance can be filled again.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class GitCommit
    {
        public class UserInfo
        {
            internal UserInfo(string name, string email, DateTimeOffset timestamp)
            {
                mName = name;
                mEmail = email;
                mTimestamp = timestamp;
            }

            public string Name { get { return mName; } }
            public string Email { get { return mEmail; } }
            public DateTimeOffset Timestamp { get { return mTimestamp; } }

            string mName;
            string mEmail;
            DateTimeOffset mTimestamp;
        }

        public string Revision { get { return mRevision; } }
        public string Parent { get { return mParent; } }
        public string Comment { get { return mComment; } }

        /// <summary>
        /// This needs author info: after Clear, mAuthor is null and reading this property throws.
        /// </summary>
        public long UtcTicks { get { return mAuthor.Timestamp.UtcDateTime.Ticks; } }
        public IEnumerable<string> Merges { get { return mMerges; } }
        public UserInfo AuthorInfo { get { return mAuthor; } }
        public UserInfo CommitterInfo { get { return mCommitter; } }

        public GitCommit(
            string author,
            string comment,
            DateTime timestamp,
            string revision,
            string parent)
        {
            mParent = parent;
            mRevision = revision;
            mComment = comment;

            // The DateTime becomes a DateTimeOffset through implicit conversion: Utc kind gets a
            // zero offset, and other kinds get the local zone's offset.
            SetAuthorInfo(author, string.Empty, timestamp);
        }

        public void AddMerge(string sourceRevision)
        {
            // The list is created on the first merge, so Merges stays null for commits without
            // merges. CommitBuilder checks for that null.
            if (mMerges == null)
                mMerges = new List<string>();

            mMerges.Add(sourceRevision);
        }

        public void SetAuthorInfo(string name, string email, DateTimeOffset timestamp)
        {
            mAuthor = new UserInfo(name, email, timestamp);
        }

        public void SetCommitterInfo(string name, string email, DateTimeOffset timestamp)
        {
            mCommitter = new UserInfo(name, email, timestamp);
        }

        public void Clear()
        {
            mMerges = null;
            mComment = null;
            mAuthor = null;
            mCommitter = null;
            mRevision = null;
            mParent = null;
        }

        List<string> mMerges;

        string mRevision;
        string mParent;
        string mComment;

        UserInfo mAuthor;
        UserInfo mCommitter;
    }
}
