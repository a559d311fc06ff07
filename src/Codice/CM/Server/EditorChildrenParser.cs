/*
 * Parses a space-separated edit command into an add or remove of a child entry under a directory
 * revision. An add query must have exactly five tokens after splitting, for example "add
 * dirrevid:10 revid:25 name:foo fsprotection:420", which gives DirRevId 10, RevId 25, Name "foo"
 * and FsProtection 420. A remove query must have exactly three tokens, and it sets the directory
 * and revision ids. Any other shape leaves the field defaults, and so does a name containing
 * spaces, because its extra tokens change the count. The query must not be null.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public class EditorChildrenParser
    {
        public EditorChildrenParser(string query)
        {
            if (IsAddQueryChildren(query))
            {
                AddQueryChildrenParser(query);
                return;
            }

            if (IsRemoveQueryChildren(query))
            {
                RemoveQueryChildrenParser(query);
                return;
            }
        }

        public bool IsAdd
        {
            get
            {
                return mbIsAdd;
            }
        }

        public long RevId
        {
            get
            {
                return mRevId;
            }
        }

        public long DirRevId
        {
            get
            {
                return mDirRevId;
            }
        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        public int FsProtection
        {
            get
            {
                return mFsProtection;
            }
        }

        /// <summary>
        /// StartsWith(string) is case-sensitive, so "Add ..." is not recognized, while the token
        /// prefixes below are compared in lower case; any query beginning with "add", such as
        /// "address", matches.
        /// </summary>
        bool IsAddQueryChildren(string query)
        {
            return query.StartsWith(ADD_PREFIX);
        }

        bool IsRemoveQueryChildren(string query)
        {
            return query.StartsWith(REMOVE_PREFIX);
        }

        void AddQueryChildrenParser(string query)
        {
            char[] Separators = { ' ' };
            string[] queryParts = query.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

            if (queryParts.Length != 5)
                return;

            mbIsAdd = true;
            mDirRevId = GetDirRevId(queryParts[1]);
            mRevId = GetRevId(queryParts[2]);
            mName = GetName(queryParts[3]);
            mFsProtection = GetFsProtection(queryParts[4]);
        }

        void RemoveQueryChildrenParser(string query)
        {
            char[] Separators = { ' ' };
            string[] queryParts = query.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

            if (queryParts.Length != 3)
                return;

            mbIsAdd = false;
            mDirRevId = GetDirRevId(queryParts[1]);
            mRevId = GetRevId(queryParts[2]);
            mName = GetName(queryParts[2]);
        }

        /// <summary>
        /// The prefix check is case-insensitive, so "DIRREVID:5" gives 5. A non-numeric or
        /// overflowing remainder gives -1.
        /// </summary>
        long GetDirRevId(string dirRevIdSpec)
        {
            if (!dirRevIdSpec.ToLower().StartsWith(DIRREVID_PREFIX))
                return -1;

            try
            {
                return Convert.ToInt64(dirRevIdSpec.Remove(0, DIRREVID_PREFIX.Length));
            }
            catch
            {
                return -1;
            }
        }

        long GetRevId(string revIdSpec)
        {
            if (!revIdSpec.ToLower().StartsWith(REVID_PREFIX))
                return -1;

            try
            {
                return Convert.ToInt64(revIdSpec.Remove(0, REVID_PREFIX.Length));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// The remainder keeps its original case; "name:" alone gives an empty string, while a
        /// wrong prefix gives null.
        /// </summary>
        string GetName(string nameSpec)
        {
            if (!nameSpec.ToLower().StartsWith(NAME_PREFIX))
                return null;

            try
            {
                return nameSpec.Remove(0, NAME_PREFIX.Length);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// -2 marks a missing or unparsable value, so "fsprotection:-1" still yields a real -1.
        /// </summary>
        int GetFsProtection(string fsProtectionSpec)
        {
            if (!fsProtectionSpec.ToLower().StartsWith(FSPROTECTION_PREFIX))
                return -2;

            try
            {
                return Convert.ToInt32(fsProtectionSpec.Remove(0, FSPROTECTION_PREFIX.Length));
            }
            catch
            {
                return -2;
            }
        }

        /// <summary>
        /// An unrecognized query keeps these defaults; note that the default name is empty while a
        /// failed name parse gives null.
        /// </summary>
        long mRevId = -1;
        long mDirRevId = -1;
        string mName = String.Empty;
        int mFsProtection = -2;

        bool mbIsAdd;

        const string ADD_PREFIX = "add";
        const string REMOVE_PREFIX = "remove";
        const string DIRREVID_PREFIX = "dirrevid:";
        const string REVID_PREFIX = "revid:";
        const string NAME_PREFIX = "name:";
        const string FSPROTECTION_PREFIX = "fsprotection:";
    }
}
