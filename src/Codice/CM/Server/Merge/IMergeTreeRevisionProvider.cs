/*
 * Declares an internal tree lookup like ITreeRevisionProvider's, with an extra itemId argument
 * after the revision id.
 */
using System;

namespace Codice.CM.Server.Merge
{
    interface IMergeTreeRevisionProvider
    {
        Common.Tree.TreeNode GetTreeForRevision(
            uint orgId,
            Common.RepId repId,
            long revId,
            long itemId,
            Guid trId,
            Common.SEID user,
            string clientMachine
            );
    }
}
