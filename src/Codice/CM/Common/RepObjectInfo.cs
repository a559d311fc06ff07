using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Base of every object stored in a repository: besides its id and repository (from
    /// ObjectInRepInfo), its GUID, comment, owner, ACL and creation time.
    /// </summary>
    [Serializable]
    public class RepObjectInfo : ObjectInRepInfo
    {
        public const long UNASSIGNED_ID = -1;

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
