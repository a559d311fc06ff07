using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Cloaked;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Gives the changeset tree below the item of one revision, masked by the cloaked rules. It
    /// returns null when the revision, its changeset or the item in that tree is not found.
    /// </summary>
    internal class CloakedTreeRevisionProvider : ITreeRevisionProvider
    {
        public CloakedTreeRevisionProvider(MergeCloakedInfo cloakedInfo)
        {
            mMountPath = cloakedInfo != null ? cloakedInfo.MountPath : null;
            mCloakedRules = cloakedInfo != null ? cloakedInfo.CloakedRules : null;
            mCloakedOptions = cloakedInfo == null ? CloakedOptions.WkCloakedRulesFromClient : cloakedInfo.Options;
        }

        TreeNode ITreeRevisionProvider.GetTreeForRevision(
                    uint orgId,
                    RepId repId,
                    long revId,
                    Guid trId,
                    SEID user,
                    string clientMachine)
        {
            // Only one revision id is asked for, so only the first entry is read.
            RevisionInfo revInfo = DataQueryFactory.Get().GetRevisionInfos(orgId, repId,
                new List<long>(1){ revId })[0];

            if (revInfo == null)
                return null;

            ChangesetInfo csInfo = DataQueryFactory.Get().FindChangesetByNumber(orgId, repId, revInfo.Changeset, trId);

            if (csInfo == null)
                return null;

            // If the changeset is incomplete we query the single tree for the revision, as it does not make sense
            // to find the changeset tree and then the revision within if, as all the csets parents of this one
            // will not be there anyway
            if (!csInfo.bIsComplete)
                return DataQueryFactory.Get().GetChangesetTreeForRevision(orgId, repId, revId, trId);

            TreeNode tree = DataQueryFactory.Get().GetChangesetTree(
                orgId, repId, csInfo.ChangesetId, false/*baseOnHierarchy*/, "/", trId);

            // It could be that the changeset exists (csInfo found above), but the items asked for do not exist
            // in the changeset tree returned. This may be due to the changeset not being complete, which make
            // DataQueryFactory.Get().GetChangesetTree(...) only returning the changes in that changeset as opposed
            // to be the union of all the previous changesets as in a complete one.
            // In order to get the tree for a revision, it makes more sense finding the tree for the single revision,
            // rather than finding the changeset tree (which as mentioned above may be missing the items we want to
            // search for, and hence the null check below will be triggered even if the revision exists)
            RevisionTree revTree = RevisionTreeFinder.Find(tree, revInfo.ItemId);

            // After finding the changeset tree, if the revision does not exist within the tree, then clearly
            // something went wrong: the tree or the csets to build it are corrupted for example
            if (revTree == null)
                return null;

            // Cloaking starts at the revision's path within the changeset, so rules are matched
            // against the item's full path.
            return TreeCloaker.CloakTree(orgId, repId, revTree.Tree, revTree.Path,
                mCloakedRules, mMountPath, mCloakedOptions, trId, user);
        }

        String mMountPath;
        List<String> mCloakedRules;
        CloakedOptions mCloakedOptions;
    }
}
