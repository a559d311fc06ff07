/*
 * Builds a lock item for a checked-out node from its item id and revision id, with the replaced
 * revision id only when the node is copied and has one, else -1.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    static class BuildLockRepItem
    {
        internal static ExtendedLockRepItem FromChangedNode(
            string cmPath,
            WorkspaceTreeChangedNode changedNode)
        {
            return new ExtendedLockRepItem(
                changedNode.RevInfo.ItemId,
                changedNode.RevInfo.Id,
                changedNode.Copied && changedNode.ReplacedRevInfo != null
                    ? changedNode.ReplacedRevInfo.Id : -1L,
                cmPath);
        }
    }
}
