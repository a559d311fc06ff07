/*
 * Gives every incoming ACL an id that is valid on the destination. One backward pass sorts the
 * ACLs. Repository ACLs take the destination repository ACL id. ACLs whose creator is not a
 * repository object, or whose object does not exist yet, get fresh consecutive ids. ACLs of
 * objects already on the destination adopt that object's current ACL id, which is also recorded in
 * aclsToMerge. ACLs whose source object is null are removed from the list and from the translator.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal static class AclsReconciler
    {
        internal static void ReconcileAcls(
            uint orgId,
            RepId repId,
            IList acls,
            Dictionary<long, long> aclsToMerge,
            AclTranslator aclTranslator,
            ObjectTranslator objTranslator,
            ReplicationProgress progress)
        {
            if (acls == null || acls.Count == 0)
            {
                return;
            }

            // Each ACL is counted twice. The first count comes when ProcessAcls classifies it. The
            // second comes either right there, for repository and unlinked ACLs, or when
            // ProcessNewAcls or ProcessExistingAcls sets its id.
            progress.SetTotal(acls.Count * 2);

            IList<Acl> newAcls = new List<Acl>();
            Dictionary<long, Acl> existingAclsByDstObjId = new Dictionary<long, Acl>();

            ProcessAcls(
                repId, acls, newAcls, existingAclsByDstObjId,
                aclTranslator, objTranslator, progress);

            ProcessNewAcls(orgId, repId, newAcls, progress);

            ProcessExistingAcls(orgId, repId, aclsToMerge, existingAclsByDstObjId, progress);
        }

        static void ProcessAcls(
            RepId repId,
            IList acls,
            IList<Acl> newAcls,
            Dictionary<long, Acl> existingAclsByDstObjId,
            AclTranslator aclTranslator,
            ObjectTranslator objTranslator,
            ReplicationProgress progress)
        {
            // Walks backwards so that RemoveAt(i) does not shift entries still to be visited. As a
            // result, newAcls holds the new ACLs in reverse list order.
            for (int i = acls.Count - 1; i >= 0; i--)
            {
                progress.Increment();
                Acl acl = (Acl)acls[i];

                if (acl.CreatorObject is SOTReplicatedRepository)
                {
                    acl.AclId = aclTranslator.GetDstRepositoryAclId();
                    progress.Increment();
                    continue;
                }

                if (!(acl.CreatorObject is SOTReplicatedRepObject))
                {
                    newAcls.Add(acl);
                    continue;
                }

                long srcObjId = ((SOTReplicatedRepObject)acl.CreatorObject).ObjId;
                ReplicatedObjectInfoPusher srcObj =  objTranslator.GetSrcObj(srcObjId);

                // An ACL whose source object PusherObjectOperator.IsNull reports as null is
                // dropped from both the list and the translator cache.
                if (PusherObjectOperator.IsNull(ref srcObj))
                {
                    mLog.ErrorFormat("Removing unlinked ACL {0}",
                                     acl.AclId);
                    acls.RemoveAt(i);
                    aclTranslator.RemoveAcl(acl.AclId);
                    progress.Increment();
                    continue;
                }

                if (!srcObj.bExists)
                {
                    newAcls.Add(acl);
                    continue;
                }

                // Dictionary.Add throws if two ACLs point at objects with the same ObjectId. These
                // ids are the keys later sent to GetRepObjectsAclIds.
                existingAclsByDstObjId.Add(srcObj.ObjectId, acl);
            }
        }

        static void ProcessNewAcls(
            uint orgId,
            RepId repId,
            IList<Acl> newAcls,
            ReplicationProgress progress)
        {
            if (newAcls.Count == 0)
            {
                return;
            }

            // The returned value is used as the first of newAcls.Count consecutive ids. For input
            // [A, B], both new, and a result of 10, the reverse order gives B the id 10 and A the
            // id 11.
            long nexAclId = DataQueryFactory.GetAclQuery().GetNextRepositoryAclIds(
                orgId, repId, newAcls.Count);

            foreach (Acl acl in newAcls)
            {
                acl.AclId = nexAclId;
                nexAclId++;
                progress.Increment();
            }
        }

        static void ProcessExistingAcls(
            uint orgId,
            RepId repId,
            Dictionary<long, long> aclsToMerge,
            Dictionary<long, Acl> existingAclsByDstObjId,
            ReplicationProgress progress)
        {
            if (existingAclsByDstObjId.Count == 0)
            {
                return;
            }

            Dictionary<long, long> aclIdPerObject =
                DataQueryFactory.GetAclQuery().GetRepObjectsAclIds(
                orgId, repId, existingAclsByDstObjId.Keys);

            foreach (long dstObjId in existingAclsByDstObjId.Keys)
            {
                progress.Increment();
                Acl acl = existingAclsByDstObjId[dstObjId];

                long dstAclId;
                // An object absent from the query result leaves dstAclId at 0, so its ACL gets id
                // 0 and 0 is added to aclsToMerge.
                aclIdPerObject.TryGetValue(dstObjId, out dstAclId);

                acl.AclId = dstAclId;
                // aclsToMerge is used as a set, with key equal to value, so several ACLs sharing
                // one destination id add it only once.
                aclsToMerge[dstAclId] = dstAclId;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
