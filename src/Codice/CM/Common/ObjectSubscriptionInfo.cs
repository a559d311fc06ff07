using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A user's subscription to one object of a repository, and why the user is
    /// subscribed.
    /// </summary>
    [Serializable]
    public class ObjectSubscriptionInfo
    {
        public SEID User;
        public RepId RepId = RepId.Invalid;
        public long ObjectId = RepObjectInfo.UNASSIGNED_ID;
        public ObjectType ObjectType;
        public ObjectSubscriptionReason Reason;
    }
}
