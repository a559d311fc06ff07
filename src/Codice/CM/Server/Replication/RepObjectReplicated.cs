/*
 * Fills destination-side repository objects from pushed object data using the translators given at
 * construction. Ids come from the object translator, owners from the SEID translator, and ACL ids
 * from the ACL translator. Comment, timestamp and GUID are copied as given. The replication log
 * entry id is only held and exposed to callers.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal class RepObjectReplicated
    {
        internal long ReplicationLogId { get { return mReplicationLogEntryId; } }

        internal RepObjectReplicated(
            long replicationLogEntryId,
            SeidTranslator seidTranslator,
            ObjectTranslator objTranslator,
            AclTranslator aclTranslator)
        {
            mReplicationLogEntryId = replicationLogEntryId;
            mSeidTranslator = seidTranslator;
            mObjTranslator = objTranslator;
            mAclTranslator = aclTranslator;
        }

        /// <summary>
        /// The owner comes from GetDstProtectedRepObjOwner, so an unknown source owner is replaced
        /// by the shared protection SEID, which is null when no SEID has been added.
        /// </summary>
        internal void FillRepObject(
            RepObjectInfo repObj,
            ReplicatedObjectInfoPusher replObj,
            long srcObjId,
            string name,
            string comment,
            DateTime timestamp)
        {
            repObj.Id = mObjTranslator.GetDstObjectId(srcObjId, replObj);
            repObj.Comment = comment;
            repObj.UtcTimeStamp = timestamp;
            repObj.GUID = replObj.GUID;
            repObj.Owner = mSeidTranslator.GetDstProtectedRepObjOwner(replObj.seidId);
        }

        /// <summary>
        /// Branch and label ACL ids are resolved by the same AclTranslator call with false, so only
        /// the target field differs.
        /// </summary>
        internal void FillBranchAclId(BranchInfo branchInfo, ReplicatedObjectInfoPusher replObj)
        {
            branchInfo.FIdAcl = mAclTranslator.GetAclId(replObj, false);
        }

        internal void FillLabelAclId(MarkerInfo labelInfo, ReplicatedObjectInfoPusher replObj)
        {
            labelInfo.FIdAcl = mAclTranslator.GetAclId(replObj, false);
        }

        /// <summary>
        /// Differs from FillRepObject only in the owner fallback: an unresolved revision owner
        /// first falls back to the owner of the revision's changeset, found through revSrcCsetId,
        /// and only then to the protection SEID.
        /// </summary>
        internal void FillRevisionRepObject(
            RevisionInfo repObj,
            ReplicatedObjectInfoPusher replObj,
            long srcObjId,
            string comment,
            DateTime timestamp,
            long revSrcCsetId)
        {
            repObj.Id = mObjTranslator.GetDstObjectId(srcObjId, replObj);
            repObj.Comment = comment;
            repObj.UtcTimeStamp = timestamp;
            repObj.GUID = replObj.GUID;
            repObj.Owner = mSeidTranslator.GetDstProtectedRevisionOwner(replObj.seidId, revSrcCsetId);
        }

        long mReplicationLogEntryId;
        SeidTranslator mSeidTranslator;
        ObjectTranslator mObjTranslator;
        AclTranslator mAclTranslator;
    }
}
