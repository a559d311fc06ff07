using System.Collections.Generic;

using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class AclsRetriever
    {
        /// <summary>
        /// Mutates the entries of the given ACLs, so call it on the list GetAcls returned. For
        /// example, an entry whose SEID matches a ReplicatedSEID with Id 42 becomes SEID("42",
        /// sameIsGroup).
        /// </summary>
        internal static void ResolveSeids(
            List<Acl> acls, List<ReplicatedSEID> seids)
        {
            foreach (Acl acl in acls)
            {
                // ACLs without entries are left untouched rather than failing the loop.
                if (acl.Entries == null)
                {
                    continue;
                }

                foreach (Codice.CM.Common.AclEntry entry in acl.Entries)
                {
                    // An unmatched SEID yields -1, so the entry ends up as SEID("-1", isGroup).
                    long seidId = GetSeidId(entry.Seid, seids);

                    entry.Seid = new Codice.CM.Common.SEID(
                        seidId.ToString(), entry.Seid.IsGroup);
                }
            }
        }

        /// <summary>
        /// The result keeps the order of aclIds, minus the skipped ids, so it may be shorter than
        /// the input.
        /// </summary>
        internal static List<Acl> GetAcls(
            uint orgId, Codice.CM.Common.RepId repId, List<long> aclIds,
            Codice.CM.Data.IAclQuery aclQuery)
        {
            List<Acl> result = new List<Acl>();

            foreach (long aclId in aclIds)
            {
                Acl acl = GetAcl(orgId, repId, aclId, aclQuery);

                acl = ProcessAcl(orgId, repId, acl, aclQuery);

                if (acl == null)
                {
                    continue;
                }

                result.Add(acl);
            }

            return result;
        }

        /// <summary>
        /// Returns null to mean "skip": either nothing was read or the ACL is at repository server
        /// level.
        /// </summary>
        static Acl ProcessAcl(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Acl acl,
            Codice.CM.Data.IAclQuery aclQuery)
        {
            if (acl == null)
            {
                return null;
            }

            if (acl.CreatorObject is SOTRepositoryServer)
            {
                return null;
            }

            // We can't safely have a reference to a cached version of an Acl
            acl = (Acl)acl.Clone();

            // Object-level ACLs keep only the object id, wrapped as a replicated object reference.
            SOTRepObject repObject = acl.CreatorObject as SOTRepObject;

            if (repObject != null)
            {
                acl.CreatorObject = new SOTReplicatedRepObject(repObject.ObjId);
                return acl;
            }

            if (acl.CreatorObject is SOTRepository)
            {
                acl.CreatorObject = new SOTReplicatedRepository();
                return acl;
            }

            // Any creator type other than repository object or repository reaches this assertion.
            Codice.CM.Common.CmAssert.AssertFalse(true);

            return acl; // Will fail the replication
        }

        /// <summary>
        /// Any exception from the query is logged and turned into null, so one unreadable ACL does
        /// not stop the others.
        /// </summary>
        static Acl GetAcl(
            uint orgId, Codice.CM.Common.RepId repId, long aclId,
            Codice.CM.Data.IAclQuery aclReader)
        {
            try
            {
                return aclReader.GetRepAcl(orgId, repId, aclId);
            }
            catch (System.Exception)
            {
                mLog.ErrorFormat(
                    "The aclid {0} (rep:{1}) could not be resolved",
                    aclId, repId);
            }

            return null;
        }

        /// <summary>
        /// Linear scan: the first item matching both the data and the group flag wins. If nothing
        /// matches, the error is logged and -1 is returned.
        /// </summary>
        static long GetSeidId(
            Codice.CM.Common.SEID seid, List<ReplicatedSEID> seids)
        {
            foreach (ReplicatedSEID seidItem in seids)
            {
                if (seid.Data != seidItem.data)
                {
                    continue;
                }

                if (seid.IsGroup != seidItem.bIsGroup)
                {
                    continue;
                }

                return seidItem.Id;
            }

            mLog.ErrorFormat(
                "The seidid for seid (data:{0}, isgroup:{1}) could not be resolved",
                seid.Data, seid.IsGroup);

            return -1;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
