using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Base of every object stored in a repository: its id inside the repository, the
    /// repository it belongs to, its GUID, comment, owner, ACL and creation time.
    /// </summary>
    [Serializable]
    public class RepObjectInfo : ObjectInfo
    {
        public const long UNASSIGNED_ID = -1;

        public long Id = UNASSIGNED_ID;
        public RepId RepId = RepId.Invalid;
        public Guid GUID = Guid.Empty;
        public string Comment;
        public long FIdAcl = UNASSIGNED_ID;
        public DateTime UtcTimeStamp;

        public RepObjectInfo()
        {
        }

        public RepObjectInfo(long id)
        {
            Id = id;
        }

        public DateTime LocalTimeStamp
        {
            get { return UtcTimeStamp.ToLocalTime(); }
        }
    }
}
