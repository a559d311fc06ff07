/*
 * Describes a purge as a tree of plain data: the report lists file types, each file type lists
 * items by path, and each item lists revisions. Revision counts and storage sizes in bytes are
 * repeated at each level. Revisions also carry a changeset id, branch name, owner, comment and UTC
 * creation time.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Purge
{
    public class PurgeReport
    {
        public Guid Id;
        public PurgeStatus Status;
        public string RepositoryName;
        public SEID Owner;
        public DateTime FinishedUtcTimeStamp;
        public List<FileType> FileTypes;
        public class FileType
        {
            public string Extension;
            public int NumRevisions;
            public long StorageSizeInBytes;
            public List<Item> Items;
        }
        public class Item
        {
            public string Path;
            public int NumRevisions;
            public long StorageSizeInBytes;
            public List<Revision> Revisions;
        }
        public class Revision
        {
            public int Id;
            public long StorageSizeInBytes;
            public int ChangesetId;
            public DateTime CreationUtcTimeStamp;
            public string Comment;
            public string BranchName;
            public SEID Owner;
        }
    }
}
