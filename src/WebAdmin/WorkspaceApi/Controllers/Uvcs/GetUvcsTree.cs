/*
 * Loads the full recursive tree of a changeset, starting at "/". It throws CmException when no
 * tree comes back, naming the changeset as id@repository@server.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    public static class GetUvcsTree
    {
        public static TreeNode FromChangesetId(string server, RepId repId, long csetId)
        {
            TreeNode root = GetTargetHandler.GetItemHandler(server).GetChangesetTree(
                repId, csetId, "/", TreeOptions.Recursive);

            return root ?? throw new CmException(
                "CHANGESET_DOESNTEXIST",
                new object[] { $"{csetId}@{GetUvcsRepositoryName.Get(server, repId)}@{server}" });
        }
    }
}
