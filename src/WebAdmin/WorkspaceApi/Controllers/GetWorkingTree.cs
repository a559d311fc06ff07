/*
 * Loads the recursive tree of a changeset from the root path through the registered item handler
 * service, and throws instead of returning null when no tree comes back, so callers always get a
 * root node.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Utils;

using Codice.CM.Server;

namespace WebAdmin.WorkspaceApi.Controllers
{
    internal static class GetWorkingTree
    {
        internal static TreeNode FromChangesetId(uint orgId, RepId repId, long csetId, SEID user)
        {
            TreeNode root = GetItemHandler().GetChangesetTree(
                orgId,
                repId,
                csetId,
                "/",
                TreeOptions.Recursive,
                Constants.IMPLICIT_TRANSACTION,
                user,
                CmEnvironment.MachineName);

            if(root == null)
            {
                throw new Exception($"The changeset {csetId} is not valid");
            }

            return root;
        }

        /// <summary>
        /// Looks the handler up by name on every call; the cast throws if the registered service
        /// does not implement IServerItemHandler.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)
                ServiceGarage.Get().FindExternalService("ItemHandler");
        }
    }
}
