/*
 * Maps the ACL ids of replicated objects to ACL ids for the destination repository. CacheSrcAcl
 * caches source ACLs by their original id, and RemoveAcl drops them. GetAclId resolves an object
 * against that cache and otherwise falls back to the destination repository ACL, which is queried
 * once and then remembered, with -1 meaning not yet loaded.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class AclTranslator
    {
        internal AclTranslator(uint orgId, RepId repId)
        {
            mOrgId = orgId;
            mRepId = repId;
        }

        internal void CacheSrcAcl(Acl acl)
        {
            mSrcAcls[acl.AclId] = acl;
        }

        internal void RemoveAcl(long srcAclId)
        {
            mSrcAcls.Remove(srcAclId);
        }

        internal Acl GetAcl(long srcAclId)
        {
            Acl srcAcl;

            if (mSrcAcls.TryGetValue(srcAclId, out srcAcl))
            {
                return srcAcl;
            }

            return null;
        }

        /// <summary>
        /// Revisions whose aclId is -1 keep -1. Any other object with -1 or an uncached id gets the
        /// repository ACL. A cache hit returns the Acl's current AclId rather than the key, so an
        /// entry cached under 7 whose AclId was later set to 42 yields 42.
        /// </summary>
        internal long GetAclId(ReplicatedObjectInfoPusher replObj, bool bIsRevision)
        {
            if (bIsRevision && replObj.aclId == -1L)
            {
                return -1L;
            }

            Acl srcAcl;

            if (mSrcAcls.TryGetValue(replObj.aclId, out srcAcl))
            {
                return srcAcl.AclId;
            }

            //Not found or repository ACL
            if (replObj.aclId != -1)
            {
                mLog.DebugFormat(
                    "The object {0} was inheriting from ACL {1} but it is " +
                    "not present anymore, so it will inherit from the repository ACL",
                    replObj.ObjectId, replObj.aclId);
            }
            return GetDstRepositoryAclId();
        }

        internal long GetDstRepositoryAclId()
        {
            if (mDstRepositoryAclId == -1)
            {
                mDstRepositoryAclId = DataQueryFactory.GetAclQuery().GetRepositoryAcl(
                    mOrgId, mRepId).AclId;
            }
            return mDstRepositoryAclId;
        }

        uint mOrgId;
        RepId mRepId;

        Dictionary<long, Acl> mSrcAcls = new Dictionary<long, Acl>();
        long mDstRepositoryAclId = -1;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
