/*
 * Builds randomly filled repository, replication, ACL and merge objects, and compares pairs of
 * them field by field, so a test can generate a value, put it through a round trip and check that
 * the copy matches. The Create methods that need random data draw ids, names and values from one
 * shared Random. Owners, assignees and ACL identities come from the shared mSEIDs pool, which the
 * constructor fills with a single entry and InitializeSEIDs replaces. Most typed Compare methods
 * return src == dst when either side is null and then AND their field checks in order, stopping at
 * the first mismatch. Object-typed overloads cast and forward so they can serve as comparers for
 * CompareObjectArray. The merge section builds diffs, xlinks and conflicts, and its comparisons
 * dispatch on the exact runtime type.
 */
using System;
using System.Collections;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Merge;
using PlasticPipe5.Codice.CM.Common.Tree;
using PlasticPipe5.Codice.CM.Common.Replication;

namespace PlasticPipe5.Codice.Nunit.Common
{
    /// <summary>
    /// Instance state is the random generator, the SEID pool, two comparison flags, a tick-seeded
    /// counter and a lazily built repository; every generator and comparer below reads from this
    /// state.
    /// </summary>
    public class ObjectHelper
    {
        /// <summary>
        /// Pool from which owners, assignees, ACL SEIDs and repository owners are picked by index
        /// with mRandom.Next() % mSEIDs.Length; an empty pool makes those picks throw
        /// DivideByZeroException.
        /// </summary>
        protected SEID[] mSEIDs = null;
        /// <summary>
        /// Single unseeded generator behind all random ids, names and values, so generated objects
        /// differ between calls and between runs.
        /// </summary>
        protected Random mRandom = new Random();

        /// <summary>
        /// When false, CompareReviewInfo skips the assignee check; the constructor sets it.
        /// </summary>
        protected bool mbCompareSeids = true;
        protected bool mbCompareRepId = true;

        protected long mIdSequencer = Environment.TickCount;

        /// <summary>
        /// Created by the first CreateWorkspaceRevisionInfo call and reused afterwards, so every
        /// generated workspace revision points at the same repository.
        /// </summary>
        private RepositoryInfo mRepInfo = null;

        /// <summary>
        /// Stores both flags and starts the SEID pool with one entry, so every random SEID pick
        /// returns mSEIDs[0] until InitializeSEIDs is called with a larger number.
        /// </summary>
        public ObjectHelper(bool bCompareSeids, bool bCompareRepId)
        {
            mbCompareSeids = bCompareSeids;
            mbCompareRepId = bCompareRepId;

            InitializeSEIDs(1);
        }

        /// <summary>
        /// Random.Next() never returns a negative value; the result lies between 0 and
        /// Int32.MaxValue - 1.
        /// </summary>
        public int GetRandomId()
        {
            return mRandom.Next();
        }

        /// <summary>
        /// This and the other object-typed overloads match the (object, object) comparer shape that
        /// CompareObjectArray invokes. Each one casts both arguments and forwards to the typed
        /// overload, so an argument of the wrong type throws InvalidCastException, while null
        /// passes through the cast and reaches the typed null check.
        /// </summary>
        public bool CompareRepObjectInfo(
            object src,
            object dst)
        {
            return CompareRepObjectInfo((RepObjectInfo)src, (RepObjectInfo)dst);
        }

        public bool CompareReplicatedAttributeRealization(
            object src,
            object dst)
        {
            return CompareReplicatedAttributeRealization(
                (ReplicatedAttributeRealization)src,
                (ReplicatedAttributeRealization)dst);
        }

        public bool CompareAttributeInfo(
            object src,
            object dst)
        {
            return CompareAttributeInfo((AttributeInfo)src, (AttributeInfo)dst);
        }

        public bool CompareReviewInfo(
            object src,
            object dst)
        {
            return CompareReviewInfo((ReviewInfo)src, (ReviewInfo)dst);
        }

        public bool CompareReviewCommentInfo(
            object src,
            object dst)
        {
            return CompareReviewCommentInfo(
                (ReviewCommentInfo)src,
                (ReviewCommentInfo)dst);
        }

        public bool CompareBranchInfo(
            object src,
            object dst)
        {
            return CompareBranchInfo((BranchInfo)src, (BranchInfo)dst);
        }

        public bool CompareChangesetInfo(
            object src,
            object dst)
        {
            return CompareChangesetInfo((ChangesetInfo)src, (ChangesetInfo)dst);
        }

        public bool CompareReplicatedChildLink(
            object src,
            object dst)
        {
            return CompareReplicatedChildLink(
                (ReplicatedChildLink)src,
                (ReplicatedChildLink)dst);
        }

        public bool CompareChildItemInfo(
            object src,
            object dst)
        {
            return CompareChildItemInfo((ChildItem)src, (ChildItem)dst);
        }

        public bool CompareItemInfo(
            object src,
            object dst)
        {
            return CompareItemInfo((ItemInfo)src, (ItemInfo)dst);
        }

        public bool CompareMarkerInfo(
            object src,
            object dst)
        {
            return CompareMarkerInfo((MarkerInfo)src, (MarkerInfo)dst);
        }

        public bool CompareReplicatedLinkRealization(
            object src,
            object dst)
        {
            return CompareReplicatedLinkRealization(
                (ReplicatedLinkRealization)src,
                (ReplicatedLinkRealization)dst);
        }

        public bool CompareReplicatedRevisionMerge(
            object src,
            object dst)
        {
            return CompareReplicatedRevisionMerge(
                (ReplicatedRevisionMerge)src,
                (ReplicatedRevisionMerge)dst);
        }

        public bool CompareReplicatedMoveRealization(
            object src,
            object dst)
        {
            return CompareReplicatedMoveRealization(
                    (ReplicatedMoveRealization)src,
                    (ReplicatedMoveRealization)dst);
        }

        public bool CompareLinkInfo(
            object src,
            object dst)
        {
            return CompareLinkInfo((LinkInfo)src, (LinkInfo)dst);
        }

        public bool CompareRevisionInfo(
            object src,
            object dst)
        {
            return CompareRevisionInfo((RevisionInfo)src, (RevisionInfo)dst);
        }

        public bool CompareReplicatedSEID(
            object src,
            object dst)
        {
            return CompareReplicatedSEID(
                (ReplicatedSEID)src,
                (ReplicatedSEID)dst);
        }

        /// <summary>
        /// Compares the shared repository-object data first, then the attribute id, the source
        /// object and the value; because of the &amp;&amp; chain, the later checks are skipped once
        /// one fails.
        /// </summary>
        public bool CompareReplicatedAttributeRealization(
                ReplicatedAttributeRealization src,
                ReplicatedAttributeRealization dst)
        {
            // This null rule recurs in most typed comparers: two nulls match, and a null on only
            // one side fails.
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.AttributeId == dst.AttributeId);

            bRet = bRet && (src.SourceObject == dst.SourceObject);

            bRet = bRet && (src.Value == dst.Value);

            return bRet;
        }

        /// <summary>
        /// Matches when the repository-object data and the attribute name both agree.
        /// </summary>
        public bool CompareAttributeInfo(
                AttributeInfo src,
                AttributeInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.Name == dst.Name);

            return bRet;
        }

        /// <summary>
        /// Compares the repository-object data, the optional assignee, the status, the target, the
        /// modification time and the closing ticks.
        /// </summary>
        public bool CompareReviewInfo(
                ReviewInfo src, 
                ReviewInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            // With mbCompareSeids off, two reviews with different assignees can still compare
            // equal; with it on, Equals is called on src.Assignee, so src needs an assignee.
            if (mbCompareSeids)
            {
                bRet = bRet && (src.Assignee.Equals(dst.Assignee));
            }

            bRet = bRet && (src.StatusId == dst.StatusId);

            bRet = bRet && (src.TargetId == dst.TargetId);

            bRet = bRet && (src.TargetType == dst.TargetType);

            bRet = bRet && (src.UtcModifiedTimeStamp == dst.UtcModifiedTimeStamp);

            // mDateClosed holds raw ticks, so both values must agree exactly, down to a single
            // 100-nanosecond tick.
            bRet = bRet && (src.mDateClosed == dst.mDateClosed);

            return bRet;
        }

        /// <summary>
        /// Matches when the repository-object data, the review id, the revision id and the location
        /// spec all agree; strings use ==, which compares content.
        /// </summary>
        public bool CompareReviewCommentInfo(
                ReviewCommentInfo src,
                ReviewCommentInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.ReviewId == dst.ReviewId);

            bRet = bRet && (src.RevisionId == dst.RevisionId);

            bRet = bRet && (src.LocationSpec == dst.LocationSpec);

            return bRet;
        }

        /// <summary>
        /// Besides the repository-object data, the name and the parent branch id must both match.
        /// </summary>
        public bool CompareBranchInfo(
            BranchInfo src, 
            BranchInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.Name == dst.Name);

            bRet = bRet && (src.ParentBranch == dst.ParentBranch);

            return bRet;
        }

        /// <summary>
        /// Besides the repository-object data, the branch id and the changeset number must match.
        /// </summary>
        public bool CompareChangesetInfo(
            ChangesetInfo src,
            ChangesetInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.BranchId == dst.BranchId);

            bRet = bRet && (src.ChangesetId == dst.ChangesetId);

            return bRet;
        }

        /// <summary>
        /// No repository-object data is compared here, only the object id and the parent id; these
        /// are the only two fields CreateReplicatedChildLink fills.
        /// </summary>
        public bool CompareReplicatedChildLink(
            ReplicatedChildLink src,
            ReplicatedChildLink dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && (src.ObjectId == dst.ObjectId);

            bRet = bRet && (src.ParentId == dst.ParentId);

            return bRet;
        }

        /// <summary>
        /// Compares five ChildItem members directly, with no repository-object data; Name uses
        /// string ==, so equal content is enough.
        /// </summary>
        public bool CompareChildItemInfo(
            ChildItem src, 
            ChildItem dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && (src.DirectoryRevisionId == dst.DirectoryRevisionId);
            bRet = bRet && (src.FileItemId == dst.FileItemId);
            bRet = bRet && (src.FileRevisionId == dst.FileRevisionId);
            bRet = bRet && (src.ItemFSProtection == dst.ItemFSProtection);
            bRet = bRet && (src.Name == dst.Name);

            return bRet;
        }

        /// <summary>
        /// Matches on repository-object data, name and item type.
        /// </summary>
        public bool CompareItemInfo(
                ItemInfo src, 
                ItemInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.Name == dst.Name);

            bRet = bRet && (src.Type == dst.Type);

            return bRet;
        }

        /// <summary>
        /// Matches on repository-object data, the changeset number and the name.
        /// </summary>
        public bool CompareMarkerInfo(
                MarkerInfo src, 
                MarkerInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);
            bRet = bRet && (src.Changeset == dst.Changeset);
            bRet = bRet && (src.Name == dst.Name);

            return bRet;
        }

        /// <summary>
        /// Besides the repository-object data, the source, destination and link ids must all match.
        /// </summary>
        public bool CompareReplicatedLinkRealization(
                ReplicatedLinkRealization src,
                ReplicatedLinkRealization dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.DstId == dst.DstId);

            bRet = bRet && (src.LinkId == dst.LinkId);

            bRet = bRet && (src.SrcId == dst.SrcId);

            return bRet;
        }

        /// <summary>
        /// As with the child link, no repository-object data is compared, only the two revision
        /// ids, the link realization id and the type.
        /// </summary>
        public bool CompareReplicatedRevisionMerge(
            ReplicatedRevisionMerge src,
            ReplicatedRevisionMerge dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && (src.SrcRevId == dst.SrcRevId);
            bRet = bRet && (src.DstRevId == dst.DstRevId);
            bRet = bRet && (src.LinkRealId == dst.LinkRealId);
            bRet = bRet && (src.Type == dst.Type);

            return bRet;
        }

        /// <summary>
        /// Besides the repository-object data, the moved item and both the source and destination
        /// directory revisions and paths must match.
        /// </summary>
        public bool CompareReplicatedMoveRealization(
            ReplicatedMoveRealization src,
            ReplicatedMoveRealization dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.ItemId == dst.ItemId);
            bRet = bRet && (src.SrcDirRevId == dst.SrcDirRevId);
            bRet = bRet && (src.SrcCMPath == dst.SrcCMPath);
            bRet = bRet && (src.DstDirRevId == dst.DstDirRevId);
            bRet = bRet && (src.DstCMPath == dst.DstCMPath);

            return bRet;
            
        }

        /// <summary>
        /// Matches on repository-object data and link name.
        /// </summary>
        public bool CompareLinkInfo(
                LinkInfo src,
                LinkInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);

            bRet = bRet && (src.Name == dst.Name);

            return bRet;
        }

        /// <summary>
        /// Compares the link's own repository data, its id and its name, and then compares the
        /// source and destination objects with the repository-object comparison.
        /// </summary>
        public bool CompareLinkRealizationInfo(
                LinkRealizationInfo src,
                LinkRealizationInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRepObjectInfo(src, dst);
            bRet = bRet && (src.IdLink == dst.IdLink);
            bRet = bRet && (src.LinkName == dst.LinkName);

            bRet = bRet && CompareRepObjectInfo(src.SourceObject, dst.SourceObject);
            bRet = bRet && CompareRepObjectInfo(src.DestinationObject, dst.DestinationObject);

            return bRet;
        }

        /// <summary>
        /// Compares the ids and the type, then the link realization. After that it compares the
        /// link's source, destination and optional base objects again, this time as changesets.
        /// </summary>
        public bool CompareRevisionMerge(
                RevisionMerge src,
                RevisionMerge dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;
            
            bRet = bRet && (src.SrcRevId == dst.SrcRevId);
            bRet = bRet && (src.DstRevId == dst.DstRevId);
            bRet = bRet && (src.Type == dst.Type);

            bRet = bRet && CompareLinkRealizationInfo(src.Link, dst.Link);
            // If src.Link is null at this point, the link comparison passed only because both
            // links are null, so there is nothing left to inspect.
            if (!bRet || src.Link == null) return bRet;

            // The as casts yield null for any end that is not a ChangesetInfo. Two such ends
            // compare equal, while a changeset on one side against a non-changeset on the other
            // fails.
            bRet = CompareChangesetInfo(
                src.Link.SourceObject as ChangesetInfo,
                dst.Link.SourceObject as ChangesetInfo);

            bRet = bRet && CompareChangesetInfo(
                src.Link.DestinationObject as ChangesetInfo,
                dst.Link.DestinationObject as ChangesetInfo);

            MergeLinkRealizationInfo srcLink = src.Link;
            MergeLinkRealizationInfo dstLink = dst.Link;

            if (srcLink == null && dstLink == null)
                return bRet;

            // Two links without a base match here. If only one link has a base, the changeset
            // comparison below receives a null on one side and returns false.
            if (srcLink.BaseObject == null && dstLink.BaseObject == null)
                return bRet;

            bRet = bRet && CompareChangesetInfo(
                    srcLink.BaseObject as ChangesetInfo,
                    dstLink.BaseObject as ChangesetInfo);

            return bRet;
        }

        /// <summary>
        /// Compares the group flag, the data, the id and the name with ==.
        /// </summary>
        public bool CompareReplicatedSEID(
                ReplicatedSEID src,
                ReplicatedSEID dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && (src.bIsGroup == dst.bIsGroup);
            bRet = bRet && (src.data == dst.data);
            bRet = bRet && (src.Id == dst.Id);
            bRet = bRet && (src.name == dst.name);

            return bRet;
        }

        /// <summary>
        /// The revision goes through the revision comparison, the repository spec through its own
        /// Equals (which needs a non-null src.RepSpec), and the workspace path through string ==.
        /// </summary>
        public bool CompareWorkspaceRevisionInfo(
                WorkspaceRevisionInfo src,
                WorkspaceRevisionInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && CompareRevisionInfo(src.RevInfo, dst.RevInfo);

            bRet = bRet && src.RepSpec.Equals(dst.RepSpec);

            bRet = bRet && src.wkPath == dst.wkPath;

            return bRet;
        }

        /// <summary>
        /// Compares the owner field id, the id and the name, then compares the owner with
        /// SEID.Equals, which needs src.Owner to be non-null.
        /// </summary>
        public bool CompareRepositoryInfo(
                RepositoryInfo src,
                RepositoryInfo dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && src.FIdOwner == dst.FIdOwner;

            bRet = bRet && src.Id == dst.Id;

            bRet = bRet && src.Name == dst.Name;

            bRet = bRet && src.Owner.Equals(dst.Owner);

            return bRet;
        }

        /// <summary>
        /// After the null check, the result comes from the type's != operator; unless
        /// WorkspaceRevisionPath overloads that operator, this is reference identity.
        /// </summary>
        public bool CompareWorkspaceInfo(
                 WorkspaceRevisionPath srcPath,
                 WorkspaceRevisionPath dstPath)
        {
            if (srcPath == null || dstPath == null)
                return srcPath == dstPath;

            if (srcPath != dstPath)
                return false;

            return true;
        }

        /// <summary>
        /// The permission is compared by value through ComparePermission, and the SEID through its
        /// own Equals, which needs src.Seid to be non-null.
        /// </summary>
        public bool CompareACLEntry(
                AclEntry src,
                AclEntry dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && ComparePermission(src.Perm, dst.Perm);

            bRet = bRet && (src.Seid.Equals(dst.Seid));

            return bRet;
        }

        /// <summary>
        /// Denied and Granted are compared as whole flag values, so the sets must match exactly:
        /// read | replicateread equals only read | replicateread, not read alone.
        /// </summary>
        public bool ComparePermission(
                Permission src,
                Permission dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && (src.Denied == dst.Denied);

            bRet = bRet && (src.Granted == dst.Granted);

            return bRet;
        }

        /// <summary>
        /// Only the ACL id is compared.
        /// </summary>
        public bool CompareACLInheritanceEntry(
                AclInheritanceEntry src,
                AclInheritanceEntry dst)
        {
            if (src == null || dst == null)
                return src == dst;

            bool bRet = true;

            bRet = bRet && (src.AclId == dst.AclId);

            return bRet;
        }

        /// <summary>
        /// dst is indexed at every position of src, so it needs at least src.Count items. The first
        /// pair the comparer rejects ends the walk with false, and an empty src returns true.
        /// </summary>
        public bool CompareObjectArray(
            IList src,
            IList dst,
            CompareObject comparer)
        {
            if (src == null || dst == null)
                return src == dst;

            for (int i = 0; i < src.Count; i++)
            {
                if (!comparer(src[i], dst[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Calls creator once per slot, so each element is a separately generated object; a length
        /// of 0 gives an empty array, and a negative length throws.
        /// </summary>
        public object[] CreateObjectArray(
                int length,
                CreateObject creator)
        {
            object[] retArray = new object[length];
            for (int i = 0; i < length; i++)
            {
                retArray[i] = creator();
            }
            return retArray;
        }

        /// <summary>
        /// Replaces the whole pool; objects created earlier keep references to SEIDs from the old
        /// pool.
        /// </summary>
        public void InitializeSEIDs(int number)
        {
            mSEIDs = CreateSEIDs(number);
        }

        /// <summary>
        /// Each SEID gets its index as its name string, false as the second argument and the same
        /// fixed third string; a length of 3 gives the names 0, 1 and 2.
        /// </summary>
        SEID[] CreateSEIDs(int length)
        {
            SEID[] aRet = new SEID[length];
            for (int i = 0; i < length; i++)
            {
                aRet[i] = new SEID(i.ToString(), false, "password");
            }
            return aRet;
        }

        /// <summary>
        /// Returned as object so it can be passed to CreateObjectArray-style creators.
        /// </summary>
        public object CreateRepObjectInfo()
        {
            RepObjectInfo repObjectInfo = new RepObjectInfo();

            FillRepObjectInfo(repObjectInfo);

            return repObjectInfo;
        }

        /// <summary>
        /// Passing -1 tells the two-argument overload to pick a random repository id.
        /// </summary>
        public void FillRepObjectInfo(RepObjectInfo obj)
        {
            FillRepObjectInfo(obj, -1);
        }

        /// <summary>
        /// Fills the comment, id, owner, repository id and UTC timestamp. -1 is the sentinel for a
        /// random repository id, so an explicit repository id of -1 can never be requested.
        /// </summary>
        public void FillRepObjectInfo(RepObjectInfo obj, long repId)
        {
            obj.Comment = CreateComment();

            obj.Id = mRandom.Next();

            obj.Owner = CreateSeid();
            if (repId == -1)
            {
                // The cast keeps only the low 16 bits, which gives a value from -32768 to 32767:
                // for example, 70000 becomes 4464 and 40000 becomes -25536.
                obj.RepId = (short)mRandom.Next();
            }
            else
            {
                obj.RepId = repId;
            }

            // UtcNow is read on every fill, so objects filled at different moments carry different
            // timestamps.
            obj.UtcTimeStamp = System.DateTime.UtcNow;
        }

        /// <summary>
        /// Repository-object data plus a random attribute id, source object and value string.
        /// </summary>
        public object CreateReplicatedAttributeRealization()
        {
            ReplicatedAttributeRealization attRealization =
                new ReplicatedAttributeRealization();

            FillRepObjectInfo(attRealization);

            attRealization.AttributeId = mRandom.Next();

            attRealization.SourceObject = mRandom.Next();

            attRealization.Value = "Value " + mRandom.Next();

            return attRealization;
        }

        public object CreateAttributeInfo()
        {
            AttributeInfo attInfo = new AttributeInfo();

            FillRepObjectInfo(attInfo);

            attInfo.Name = CreateName();

            return attInfo;
        }

        /// <summary>
        /// Fills the review with a random title, assignee, status and target, a fixed target type
        /// of Branch, and the current time as both the modification stamp and the closing ticks.
        /// </summary>
        public object CreateReviewInfo()
        {
            ReviewInfo reviewInfo = new ReviewInfo();

            FillRepObjectInfo(reviewInfo);

            reviewInfo.Title = "Title " + mRandom.Next();

            // Picking the index first keeps FIdAssignee and Assignee consistent. With three SEIDs
            // and Next() = 7, the index is 7 % 3 = 1 and the assignee is mSEIDs[1]; since Next()
            // is never negative, the remainder is always a valid index.
            reviewInfo.FIdAssignee = mRandom.Next() % mSEIDs.Length;
            reviewInfo.Assignee = mSEIDs[reviewInfo.FIdAssignee];

            reviewInfo.StatusId = mRandom.Next();

            reviewInfo.TargetId = mRandom.Next();

            reviewInfo.TargetType = ObjectType.Branch;

            reviewInfo.UtcModifiedTimeStamp = DateTime.UtcNow;

            reviewInfo.mDateClosed = (ulong)DateTime.UtcNow.Ticks;

            return reviewInfo;
        }

        /// <summary>
        /// Repository-object data plus a random review id, revision id and location spec string.
        /// </summary>
        public object CreateReviewCommentInfo()
        {
            ReviewCommentInfo commentInfo = new ReviewCommentInfo();

            FillRepObjectInfo(commentInfo);

            commentInfo.ReviewId = mRandom.Next();

            commentInfo.RevisionId = mRandom.Next();

            commentInfo.LocationSpec = "spec" + mRandom.Next();

            return commentInfo;
        }

        /// <summary>
        /// Repository-object data plus a random parent branch id and name.
        /// </summary>
        public object CreateBranchInfo()
        {
            BranchInfo branchInfo = new BranchInfo();

            FillRepObjectInfo(branchInfo);

            branchInfo.ParentBranch = mRandom.Next();

            branchInfo.Name = CreateName();

            return branchInfo;
        }

        /// <summary>
        /// Repository-object data plus a random branch id and changeset number.
        /// </summary>
        public object CreateChangesetInfo()
        {
            ChangesetInfo changesetInfo = new ChangesetInfo();

            FillRepObjectInfo(changesetInfo);

            changesetInfo.BranchId = mRandom.Next();

            changesetInfo.ChangesetId = mRandom.Next();

            return changesetInfo;
        }

        /// <summary>
        /// No repository-object data is filled; this matches CompareReplicatedChildLink, which
        /// checks only these two ids.
        /// </summary>
        public object CreateReplicatedChildLink()
        {
            ReplicatedChildLink link = new ReplicatedChildLink();

            link.ObjectId = mRandom.Next();

            link.ParentId = mRandom.Next();

            return link;
        }

        /// <summary>
        /// Sets the directory revision, file revision, protection value and name, without any
        /// repository-object data.
        /// </summary>
        public object CreateChildItemInfo()
        {
            ChildItem childItem = new ChildItem();

            childItem.DirectoryRevisionId = mRandom.Next();

            childItem.FileRevisionId = mRandom.Next();

            childItem.ItemFSProtection = mRandom.Next();

            childItem.Name = CreateName();

            return childItem;
        }

        /// <summary>
        /// The item type is fixed, so generated items differ only in their repository-object data
        /// and name.
        /// </summary>
        public object CreateItemInfo()
        {
            ItemInfo itemInfo = new ItemInfo();

            FillRepObjectInfo(itemInfo);

            itemInfo.Name = CreateName();

            itemInfo.Type = EnumItemType.enRootDirectory;

            return itemInfo;
        }

        /// <summary>
        /// Repository-object data plus a random name and changeset number.
        /// </summary>
        public object CreateMarkerInfo()
        {
            MarkerInfo markerInfo = new MarkerInfo();

            FillRepObjectInfo(markerInfo);

            markerInfo.Name = CreateName();

            markerInfo.Changeset = mRandom.Next();

            return markerInfo;
        }

        /// <summary>
        /// Repository-object data plus random destination, link and source ids.
        /// </summary>
        public object CreateReplicatedLinkRealization()
        {
            ReplicatedLinkRealization link = new ReplicatedLinkRealization();

            FillRepObjectInfo(link);

            link.DstId = mRandom.Next();

            link.LinkId = mRandom.Next();

            link.SrcId = mRandom.Next();

            return link;
        }

        /// <summary>
        /// Repository-object data plus a random name.
        /// </summary>
        public object CreateLinkInfo()
        {
            LinkInfo linkInfo = new LinkInfo();

            FillRepObjectInfo(linkInfo);

            linkInfo.Name = CreateName();

            return linkInfo;
        }

        /// <summary>
        /// No repository-object data is filled; Type is Next() % 10, so it always lies between 0
        /// and 9.
        /// </summary>
        public object CreateReplicatedRevisionMerge()
        {
            ReplicatedRevisionMerge merge = new ReplicatedRevisionMerge();

            merge.SrcRevId = mRandom.Next();
            merge.DstRevId = mRandom.Next();
            merge.LinkRealId = mRandom.Next();
            merge.Type = (short)(mRandom.Next() % 10);

            return merge;
        }

        /// <summary>
        /// Repository-object data plus a random item, random source and destination directory
        /// revisions, and path strings with random suffixes.
        /// </summary>
        public object CreateReplicatedMoveRealization()
        {
            ReplicatedMoveRealization move = new ReplicatedMoveRealization();

            FillRepObjectInfo(move);

            move.ItemId = mRandom.Next();
            move.SrcDirRevId = mRandom.Next();
            move.SrcCMPath = "Path " + mRandom.Next();
            move.DstDirRevId = mRandom.Next();
            move.DstCMPath = "Path " + mRandom.Next();

            return move;
        }

        /// <summary>
        /// Passes a random int, a SEID picked from the pool and a random name string to the
        /// constructor.
        /// </summary>
        public object CreateReplicatedSEID()
        {
            return new ReplicatedSEID(
                    mRandom.Next(),
                    mSEIDs[mRandom.Next() % mSEIDs.Length],
                    "Name " + mRandom.Next());
        }

        /// <summary>
        /// Delegates with -1, which gives the revision a random short repository id.
        /// </summary>
        public object CreateRevisionInfo()
        {
            return CreateRevisionInfo(-1);
        }

        /// <summary>
        /// Callers pass a real repository id here: CreateWorkspaceRevisionInfo passes mRepInfo.Id
        /// so that the revision belongs to the shared repository.
        /// </summary>
        public object CreateRevisionInfo(long repId)
        {
            RevisionInfo revInfo = new RevisionInfo();

            FillRepObjectInfo(revInfo, repId);

            revInfo.ItemId = mRandom.Next();

            revInfo.BranchId = mRandom.Next();

            revInfo.Changeset = mRandom.Next();

            // A fixed prefix followed by a random number, so generated hashes differ only in their
            // numeric suffix.
            revInfo.Hash = "ABCDEFJKLM==" + mRandom.Next();

            revInfo.ParentId = mRandom.Next();

            revInfo.Size = mRandom.Next();

            // Every generated revision has this fixed revision type.
            revInfo.Type = EnumRevisionType.enBinaryFile;

            return revInfo;
        }

        /// <summary>
        /// Ties each workspace revision to the shared repository: RepSpec comes from mRepInfo, the
        /// revision is created with mRepInfo.Id, and Owner is copied from that revision so the two
        /// owners agree.
        /// </summary>
        public object CreateWorkspaceRevisionInfo()
        {
            WorkspaceRevisionInfo wkRevInfo = new WorkspaceRevisionInfo();

            wkRevInfo.FIdOwner = mRandom.Next();

            wkRevInfo.ObjId = mRandom.Next();

            // Lazy creation means the first call fixes the repository for the helper's whole
            // lifetime.
            if (mRepInfo == null)
                mRepInfo = CreateRepositoryInfo() as RepositoryInfo;

            wkRevInfo.RepSpec = mRepInfo.GetRepSpec();

            wkRevInfo.RevInfo = CreateRevisionInfo(mRepInfo.Id) as RevisionInfo;

            wkRevInfo.Owner = wkRevInfo.RevInfo.Owner;

            wkRevInfo.wkPath = "/dir/to/wk/" + mRandom.Next();

            return wkRevInfo;
        }

        /// <summary>
        /// Builds the permission with the fixed flags from CreatePermission and picks the SEID from
        /// the pool.
        /// </summary>
        public object CreateACLEntry()
        {
            AclEntry aclEntry = new AclEntry();

            aclEntry.Perm = (Permission) CreatePermission();

            aclEntry.Seid = mSEIDs[mRandom.Next() % mSEIDs.Length];

            return aclEntry;

        }

        /// <summary>
        /// Only the ACL id is set, with a random value, which is all CompareACLInheritanceEntry
        /// checks.
        /// </summary>
        public object CreateACLInheritanceEntry()
        {
            AclInheritanceEntry entry = new AclInheritanceEntry();

            entry.AclId = mRandom.Next();

            return entry;

        }


        /// <summary>
        /// Uses fixed flags instead of random ones, so any two generated permissions compare equal
        /// under ComparePermission.
        /// </summary>
        public object CreatePermission()
        {
            Permission perm = new Permission();

            perm.Denied = Permissions.ci;
            perm.Granted = Permissions.read | Permissions.replicateread;

            return perm;
        }

        /// <summary>
        /// Passes, in order, a random numeric id, a name string, a server string, a fresh Guid and
        /// an owner picked from the pool.
        /// </summary>
        public object CreateRepositoryInfo()
        {
            return new RepositoryInfo(
                    (long)mRandom.Next(),
                    "Name " + mRandom.Next(),
                    "Server " + mRandom.Next(),
                    Guid.NewGuid(),
                    mSEIDs[mRandom.Next() % mSEIDs.Length]);
        }

        protected string CreateComment()
        {
            return "Comment " + mRandom.Next();
        }

        /// <summary>
        /// Uses the same modulo pick as the other generators; with the default single-entry pool it
        /// always returns mSEIDs[0].
        /// </summary>
        protected SEID CreateSeid()
        {
            return mSEIDs[mRandom.Next() % mSEIDs.Length];
        }

        protected string CreateName()
        {
            return "Name " + mRandom.Next();
        }

        /// <summary>
        /// Static and null-aware: two nulls match, a null on only one side fails, and otherwise
        /// SEID.Equals decides.
        /// </summary>
        public static bool CompareSeids(
            SEID expected,
            SEID actual)
        {
            if (expected == null)
                return actual == null;

            if (actual == null)
                return false;

            return expected.Equals(actual);
        }

        /*********************** Merge stuff *****************************/
        public object CreateDiffAdded()
        {
            // The added, deleted and changed variants differ only in the status they pass, and
            // each uses -1 for a random repository id.
            return this.CreateDiffChanged(
                -1,
                Difference.DiffNodeStatus.ADDED);
        }

        public object CreateDiffDeleted()
        {
            return this.CreateDiffChanged(
                -1,
                Difference.DiffNodeStatus.DELETED);
        }

        public object CreateDiffChanged()
        {
            return this.CreateDiffChanged(
                -1,
                Difference.DiffNodeStatus.CHANGED);
        }

        /// <summary>
        /// Builds a changed-file diff from two independent random revisions with the same
        /// repository id, a fixed path, a random revision id, and -1 for both the parent item and
        /// the file protection.
        /// </summary>
        public object CreateDiffChanged(long repId, Difference.DiffNodeStatus status)
        {
            // path = /src/foo.bin revid = rand
            RevisionInfo baseRev = (RevisionInfo)this.CreateRevisionInfo(repId);
            int parentItemId = -1;
            string path = "/src/foo.bin";
            long revId = mRandom.Next();

            RevisionInfo revInfo = (RevisionInfo)this.CreateRevisionInfo(repId);
            int itemFSProtection = -1;

            DiffChanged diffChanged = new DiffChanged(
                baseRev, parentItemId, path, revId, status, revInfo,
                itemFSProtection);

            return diffChanged;
        }

        public object CreateDiffMoved()
        {
            return this.CreateDiffMoved(-1);
        }

        /// <summary>
        /// The base and source revisions are independent random revisions; the source and
        /// destination paths are fixed and differ from each other, and both revision ids are
        /// random.
        /// </summary>
        public object CreateDiffMoved(long repId)
        {
            RevisionInfo baseRev = (RevisionInfo)this.CreateRevisionInfo(repId);
            RevisionInfo srcRev = (RevisionInfo)this.CreateRevisionInfo(repId);
            int srcParentItemId = -1;
            String srcPath = "/src/foo.bin";
            long srcRevId = mRandom.Next();

            string dstPath = "/src/foo2.bin";
            long dstRevId = mRandom.Next();

            DiffMoved diffMoved = new DiffMoved(
                baseRev, srcRev, srcParentItemId, srcPath, srcRevId, dstPath, dstRevId);

            return diffMoved;
        }

        public object CreateDiffXlinkAdded()
        {
            return this.CreateDiffXlinkChanged(
                -1,
                Difference.DiffNodeStatus.ADDED);
        }

        public object CreateDiffXlinkDeleted()
        {
            return this.CreateDiffXlinkChanged(
                -1,
                Difference.DiffNodeStatus.DELETED);
        }

        public object CreateDiffXlinkChanged()
        {
            return this.CreateDiffXlinkChanged(
                -1,
                Difference.DiffNodeStatus.CHANGED);
        }

        /// <summary>
        /// Builds a writable base xlink and a read-only xlink with the same name, each with its own
        /// fresh GUIDs, then wraps them with a fixed path, a random revision id and -1 ids.
        /// </summary>
        public object CreateDiffXlinkChanged(long repId, Difference.DiffNodeStatus status)
        {
            Xlink linkBase = CreateXLink("xlinkname", true);
            linkBase.SetNewChangeset(Guid.NewGuid());

            Xlink link = CreateXLink("xlinkname", false);
            linkBase.SetNewChangeset(Guid.NewGuid());

            int parentItemId = -1;
            string path = "/src/foo.bin";
            long revId = mRandom.Next();

            int itemFSProtection = -1;

            DiffXlinkChanged diffXlinkChanged = new DiffXlinkChanged(
                linkBase, parentItemId, path, revId, status, link,
                itemFSProtection);

            return diffXlinkChanged;
        }

        /// <summary>
        /// Static, so it can be used without a helper instance. Each call draws two new GUIDs, so
        /// links built separately differ under CompareXlink even when they share a name; the
        /// repository name, server and root are fixed.
        /// </summary>
        public static Xlink CreateXLink(
            string name,
            bool bWritable)
        {
            Xlink link = new Xlink();

            link.GUID = Guid.NewGuid();
            link.Root = "/";
            link.Name = name;
            link.ChangesetGuid = Guid.NewGuid();
            link.RepSpec = new RepositorySpec();
            link.RepSpec.Name = "repo";
            link.RepSpec.Server = "server:1111";
            link.Writable = bWritable;
            return link;
        }

        public bool CompareXlink(object src, object dst)
        {
            return CompareXlink(
                (Xlink)src,
                (Xlink)dst);
        }

        /// <summary>
        /// There is no null check. Both links must be non-null, and src must have a non-null Name,
        /// Root and RepSpec with a non-null Name and Server, because Equals is called on the src
        /// side; GUIDs, Writable and the relative fields use ==.
        /// </summary>
        public bool CompareXlink(Xlink src, Xlink dst)
        {
            return (
                    (src.GUID == dst.GUID) &&
                    (src.Name.Equals(dst.Name)) &&
                    (src.Root.Equals(dst.Root)) &&
                    (src.ChangesetGuid == dst.ChangesetGuid) &&
                    (src.RepSpec.Name.Equals(dst.RepSpec.Name)) &&
                    (src.RepSpec.Server.Equals(dst.RepSpec.Server)) &&
                    (src.Writable == dst.Writable) &&
                    (src.RelativeRepository == dst.RelativeRepository) &&
                    (src.RelativeServer == dst.RelativeServer)
                );
        }

        public bool CompareDifference(
            object src,
            object dst)
        {
            return CompareDifference(
                (Difference)src,
                (Difference)dst);
        }

        /// <summary>
        /// The exact runtime types must match before any subtype-specific check. DiffXlinkChanged
        /// and DiffMoved add their own fields, and any other subtype, such as DiffChanged, is
        /// compared only on the shared Difference fields.
        /// </summary>
        public bool CompareDifference(
            Difference src,
            Difference dst)
        {
            if (src == null || dst == null)
                return src == dst;

            if (src.GetType() != dst.GetType())
                return false;

            if (src is DiffXlinkChanged)
            {
                return CompareDiffXlinkChanged((DiffXlinkChanged)src,
                    (DiffXlinkChanged)dst);
            }

            if (src is DiffMoved)
            {
                return CompareDiffMoved((DiffMoved)src, (DiffMoved)dst);
            }

            // rest 
            return CompareDifferenceBase(src, dst);
        }

        /// <summary>
        /// Compares the shared fields, then the base xlink, then the current xlink.
        /// </summary>
        private bool CompareDiffXlinkChanged(
            DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            return CompareDifferenceBase(src, dst) &&
                CompareXlink(src.BaseXlink, dst.BaseXlink) &&
                CompareXlink(src.Xlink, dst.Xlink);
        }

        /// <summary>
        /// Adds the source path, source revision and source parent item on top of the shared
        /// fields; SrcPath.Equals needs a non-null source path on src.
        /// </summary>
        private bool CompareDiffMoved(
            DiffMoved src, DiffMoved dst)
        {
            return CompareDifferenceBase(src, dst) &&
                src.SrcPath.Equals(dst.SrcPath) &&
                CompareRevisionInfo(src.SrcRevInfo, dst.SrcRevInfo) &&
                src.SrcParentItemId == dst.SrcParentItemId;
        }

        /// <summary>
        /// Path.Equals needs a non-null path on src. The base and current revisions go through the
        /// revision comparison, and then the status, the parent item and both protection values
        /// must match.
        /// </summary>
        private bool CompareDifferenceBase(Difference src, Difference dst)
        {
            return src.Path.Equals(dst.Path) &&
                CompareRevisionInfo(src.Base, dst.Base) &&
                CompareRevisionInfo(src.RevInfo, dst.RevInfo) &&
                src.Status == dst.Status &&
                src.ParentItemId == dst.ParentItemId &&
                src.ItemFSProtection == dst.ItemFSProtection &&
                src.BaseItemFSProtection == dst.BaseItemFSProtection;
        }

        public bool CompareMergeConflict(
            object src,
            object dst)
        {
            return CompareMergeConflict(
                (MergeConflict)src,
                (MergeConflict)dst);
        }

        /// <summary>
        /// Type equality is checked first, so each cast below succeeds for both sides.
        /// IntermediateFileConflict is tested before FileConflict because its comparer also covers
        /// the file-conflict fields, and RenameResolutionConflict is tested before the directory
        /// fallback for the same reason. Any other type is cast to DirectoryConflict and throws
        /// InvalidCastException if it is not one.
        /// </summary>
        public bool CompareMergeConflict(
            MergeConflict src,
            MergeConflict dst)
        {
            if (src == null || dst == null)
                return src == dst;

            if (src.GetType() != dst.GetType())
                return false;

            if (src is IntermediateFileConflict)
            {
                return CompareIntermediateFileConflict(
                    (IntermediateFileConflict)src,
                    (IntermediateFileConflict)dst);
            }

            if (src is FileConflict)
            {
                return CompareFileConflict(
                    (FileConflict)src,
                    (FileConflict)dst);
            }

            if (src is RenameResolutionConflict)
            {
                return CompareRenameResolutionConflict(
                    (RenameResolutionConflict)src,
                    (RenameResolutionConflict)dst);
            }

            return CompareDirectoryConflict(
                    (DirectoryConflict)src,
                    (DirectoryConflict)dst);
        }

        /// <summary>
        /// The file-conflict checks plus the result revision.
        /// </summary>
        private bool CompareIntermediateFileConflict(
            IntermediateFileConflict src,
            IntermediateFileConflict dst)
        {
            return CompareFileConflict(src, dst) &&
                CompareRevisionInfo(src.ResultRevision, dst.ResultRevision);
        }

        /// <summary>
        /// Both conflicts must pass the base comparison. Their composed conflicts then match either
        /// when both are null or when CompareMergeConflict accepts them, which recurses through
        /// nested conflicts.
        /// </summary>
        private bool CompareFileConflict(
            FileConflict src, FileConflict dst)
        {
            bool bBaseIsFine = CompareMergeConflictBase(src, dst);

            if (src.Composed == null || dst.Composed == null)
                return bBaseIsFine && src.Composed == dst.Composed;

            return bBaseIsFine && 
                CompareMergeConflict((MergeConflict)src.Composed, (MergeConflict)dst.Composed);
        }

        private bool CompareRenameResolutionConflict(
            RenameResolutionConflict src, RenameResolutionConflict dst)
        {
            return CompareDirectoryConflict(src, dst) &&
                CompareDifferenceList(
                src.GetOperationsToApply(), dst.GetOperationsToApply());
        }

        /// <summary>
        /// The operations to apply and the operations to undo are compared in order as difference
        /// lists, and both conflicts must agree on whether they are resolved.
        /// </summary>
        private bool CompareDirectoryConflict(
            DirectoryConflict src, DirectoryConflict dst)
        {
            return CompareMergeConflictBase(src, dst) &&
                CompareDifferenceList(
                    src.GetOperationsToApply(), dst.GetOperationsToApply()) &&
                CompareDifferenceList(
                    src.GetOperationsToUndo(), dst.GetOperationsToUndo()) &&
                src.IsResolved() == dst.IsResolved();
        }

        /// <summary>
        /// The conflicts' own Equals must accept the pair before both diffs are compared
        /// structurally; a diff that is null on both sides matches.
        /// </summary>
        private bool CompareMergeConflictBase(
            MergeConflict src, MergeConflict dst)
        {
            return src.Equals(dst) &&
                CompareDifference(src.SrcDiff, dst.SrcDiff) &&
                CompareDifference(src.DstDiff, dst.DstDiff);
        }

        /// <summary>
        /// Unequal counts fail at once. Otherwise the items are compared pairwise in order and the
        /// loop stops at the first mismatch, so the list [a, b] compared with [b, a] fails.
        /// </summary>
        private bool CompareDifferenceList(
            IList srcList,
            IList dstList)
        {
            if (srcList == null || dstList == null)
                return srcList == dstList;

            // The loop condition reads bEqual, so a count mismatch ends the method without
            // indexing dstList.
            bool bEqual = srcList.Count == dstList.Count;
            for (int i = 0; (i < srcList.Count) && bEqual; i++)
                bEqual = CompareDifference(srcList[i], dstList[i]);

            return bEqual;
        }

        /// <summary>
        /// A completed intermediate conflict carries both a composed conflict and a result
        /// revision, and CompareIntermediateFileConflict and CompareFileConflict check both.
        /// </summary>
        public object CreateCompletedIntermediateFileConflict()
        {
            IntermediateFileConflict conflict =
                (IntermediateFileConflict)CreateIntermediateFileConflict();

            CompleteFileConflict(conflict);

            conflict.SetResultRevision((RevisionInfo)CreateRevisionInfo());

            return conflict;
        }

        public object CreateIntermediateFileConflict()
        {
            return new IntermediateFileConflict(
                (DiffChanged)CreateDiffChanged(),
                (DiffChanged)CreateDiffChanged());
        }

        public object CreateCompletedFileConflict()
        {
            FileConflict conflict = (FileConflict)CreateFileConflict();

            CompleteFileConflict(conflict);

            return conflict;
        }

        public object CreateFileConflict()
        {
            return new FileConflict(
                (DiffChanged)CreateDiffChanged(),
                (DiffChanged)CreateDiffChanged());
        }

        /// <summary>
        /// Passes null as the second diff; when two such conflicts are compared, their null diffs
        /// match in CompareMergeConflictBase.
        /// </summary>
        public object CreateFileModifiedOnSourceConflict()
        {
            return new FileConflict(
                (DiffChanged)CreateDiffChanged(), null);
        }

        /// <summary>
        /// Rename-resolution conflicts are completed by renaming the destination, with
        /// CompleteRenameResolutionConflict supplying the fixed name.
        /// </summary>
        public object CreateCompletedEvilTwinConflict()
        {
            EvilTwinConflict conflict =
                (EvilTwinConflict)CreateEvilTwinConflict();

            CompleteRenameResolutionConflict(conflict);

            return conflict;
        }

        /// <summary>
        /// Both sides are added-file diffs.
        /// </summary>
        public object CreateEvilTwinConflict()
        {
            return new EvilTwinConflict(
                (DiffChanged)CreateDiffAdded(),
                (DiffChanged)CreateDiffAdded());
        }

        public object CreateCompletedAddMoveConflict()
        {
            AddMoveConflict conflict =
                (AddMoveConflict)CreateAddMoveConflict();

            CompleteRenameResolutionConflict(conflict);

            return conflict;
        }

        /// <summary>
        /// An added-file diff paired with a moved diff.
        /// </summary>
        public object CreateAddMoveConflict()
        {
            return new AddMoveConflict(
                (DiffChanged)CreateDiffAdded(),
                (DiffMoved)CreateDiffMoved());
        }

        public object CreateWritableXlinkConflict()
        {
            return new WritableXlinkConflict(
                (DiffXlinkChanged)CreateDiffXlinkChanged(),
                (DiffXlinkChanged)CreateDiffXlinkChanged());
        }

        /// <summary>
        /// A changed xlink diff with null as the second diff.
        /// </summary>
        public object CreateWritableXlinkModifiedOnSourceConflict()
        {
            return new WritableXlinkConflict(
                (DiffXlinkChanged)CreateDiffXlinkChanged(),
                null);
        }

        /// <summary>
        /// Keep-source-or-destination conflicts are completed by calling KeepSource, which is what
        /// the directory comparison's undo lists and resolved state then reflect.
        /// </summary>
        public object CreateCompletedReadonlyXlinkConflict()
        {
            ReadonlyXlinkConflict conflict =
                (ReadonlyXlinkConflict)CreateReadonlyXlinkConflict();

            CompleteKeepSrcDstResolutionConflict(conflict);

            return conflict;
        }

        public object CreateReadonlyXlinkConflict()
        {
            return new ReadonlyXlinkConflict(
                (DiffXlinkChanged)CreateDiffXlinkChanged(),
                (DiffXlinkChanged)CreateDiffXlinkChanged());
        }

        public object CreateCompletedDivergentMoveConflict()
        {
            DivergentMoveConflict conflict =
                (DivergentMoveConflict)CreateDivergentMoveConflict();

            CompleteKeepSrcDstResolutionConflict(conflict);

            return conflict;
        }

        public object CreateDivergentMoveConflict()
        {
            return new DivergentMoveConflict(
                (DiffMoved)CreateDiffMoved(),
                (DiffMoved)CreateDiffMoved());
        }

        public object CreateCompletedCycleMoveConflict()
        {
            CycleMoveConflict conflict =
                (CycleMoveConflict)CreateCycleMoveConflict();

            CompleteKeepSrcDstResolutionConflict(conflict);

            return conflict;
        }

        public object CreateCycleMoveConflict()
        {
            return new CycleMoveConflict(
                (DiffMoved)CreateDiffMoved(),
                (DiffMoved)CreateDiffMoved());
        }

        public object CreateCompletedChangeDeleteConflict()
        {
            ChangeDeleteConflict conflict =
                (ChangeDeleteConflict)CreateChangeDeleteConflict();

            CompleteKeepSrcDstResolutionConflict(conflict);

            return conflict;
        }

        public object CreateChangeDeleteConflict()
        {
            return new ChangeDeleteConflict(
                (DiffChanged)CreateDiffChanged(),
                (DiffChanged)CreateDiffChanged());
        }

        public object CreateCompletedLoadedTwiceConflict()
        {
            LoadedTwiceConflict conflict =
                (LoadedTwiceConflict)CreateLoadedTwiceConflict();

            CompleteKeepSrcDstResolutionConflict(conflict);

            return conflict;
        }

        public object CreateLoadedTwiceConflict()
        {
            return new LoadedTwiceConflict(
                (DiffChanged)CreateDiffChanged(),
                (DiffChanged)CreateDiffChanged());
        }

        public object CreateCompletedMoveSourceDeleteConflict()
        {
            MoveSourceDeleteConflict conflict =
                (MoveSourceDeleteConflict)CreateMoveSourceDeleteConflict();

            CompleteKeepSrcDstResolutionConflict(conflict);

            return conflict;
        }

        /// <summary>
        /// A moved diff paired with a deleted-file diff; CreateMoveDeleteConflict below is built
        /// from the same pair.
        /// </summary>
        public object CreateMoveSourceDeleteConflict()
        {
            return new MoveSourceDeleteConflict(
                (DiffMoved)CreateDiffMoved(),
                (DiffChanged)CreateDiffDeleted());
        }

        public object CreateCompletedMoveDeleteConflict()
        {
            MoveDeleteConflict conflict =
                (MoveDeleteConflict)CreateMoveDeleteConflict();

            CompleteKeepSrcDstResolutionConflict(conflict);

            return conflict;
        }

        public object CreateMoveDeleteConflict()
        {
            return new MoveDeleteConflict(
                (DiffMoved)CreateDiffMoved(),
                (DiffChanged)CreateDiffDeleted());
        }

        /// <summary>
        /// Attaches a freshly built intermediate conflict as the composed conflict; that nested
        /// conflict is not itself completed.
        /// </summary>
        private void CompleteFileConflict(FileConflict conflict)
        {
            conflict.SetComposedConflict(
                (IntermediateFileConflict)CreateIntermediateFileConflict());
        }

        private void CompleteRenameResolutionConflict(
            RenameResolutionConflict conflict)
        {
            // The destination is always renamed to the same fixed name.
            conflict.RenameDestination("newName");
        }

        private void CompleteKeepSrcDstResolutionConflict(
            KeepSrcDstResolutionConflict conflict)
        {
            conflict.KeepSource();
        }
    }
}
