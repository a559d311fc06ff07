/*
 * Declares a lookup of a revision's TreeNode within one repository, which also takes the user SEID
 * and client machine.
 */
using System;

namespace Codice.CM.Server.Merge
{
    public interface ITreeRevisionProvider
    {
        Common.Tree.TreeNode GetTreeForRevision(
            uint orgId, 
            Common.RepId repId,
            long revId,
            Guid trId,
            Common.SEID user,
            string clientMachine);
    }
}
