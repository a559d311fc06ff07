/*
 * Supplies the merge resolver with changeset trees, read in one query rooted at "/" and then
 * filtered through the workspace cloaking rules. Without cloaked info there are no rules and no
 * mount path, and the options default to taking the cloaked rules from the client.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Cloaked;

namespace Codice.CM.Server.Merge
{
    internal class CloakedTreeProvider : MergeResolver.ITreeProvider
    {
        public CloakedTreeProvider(MergeCloakedInfo cloakedInfo)
        {
            mMountPath = cloakedInfo != null ? cloakedInfo.MountPath : null;
            mCloakedRules = cloakedInfo != null ? cloakedInfo.CloakedRules : null;
            mCloakedOptions = cloakedInfo == null ? CloakedOptions.WkCloakedRulesFromClient : cloakedInfo.Options;
        }

        TreeNode[] MergeResolver.ITreeProvider.GetTrees(
                uint orgId, RepId repId, long[] csIds, Guid trId, SEID user, string clientMachine)
        {
            TreeNode[] trees = DataQueryFactory.Get().GetChangesetTrees(orgId, repId, csIds, "/", trId);

            // Trees are matched to changesets by index. A null tree is returned as null without
            // cloaking.
            for (int i = 0; i < csIds.Length; i++)
            {
                if (trees[i] != null)
                {
                    trees[i] = TreeCloaker.CloakTree(orgId, repId, trees[i], "/",
                        mCloakedRules, mMountPath, mCloakedOptions, trId, user);
                }
            }

            return trees;
        }

        List<String> mCloakedRules;
        String mMountPath;
        CloakedOptions mCloakedOptions;
    }
}
