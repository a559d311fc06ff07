/*
 * Creates the requested directories on the head of a workspace's main branch as one checkin.
 * Create resolves the organization id and runs DoCreate inside an authenticated call. DoCreate
 * holds a workspace lock while it loads the head tree, adds each directory to a changed tree,
 * prunes that tree and checks it in.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using Codice.CM.Server.Merge;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class CreateDirs
    {
        public static void Create(
            string organization,
            RepId repId,
            CreateDirRequest createDirRequest,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate
                {
                    DoCreate(orgId, repId, createDirRequest, user);
                });
        }

        static void DoCreate(
            uint orgId,
            RepId repId,
            CreateDirRequest createDirRequest,
            SEID user)
        {
            BranchInfo branchInfo = GetMainBranch.FromRep(
                orgId, repId, user);

            // The same id takes the lock and is handed to Checkin.Perform. It also releases the
            // locks in finally, which runs on the early return too.
            System.Guid codiceLockTrId = System.Guid.NewGuid();
            LockCloudWorkspace.Lock(orgId, repId, codiceLockTrId);
            try
            {
                TreeNode workingTree = GetWorkingTree.FromChangesetId(orgId, repId, 
                    branchInfo.Changeset, user);

                ChangedNode chgTree = GenerateChangedTreeForItem(workingTree, createDirRequest);

                // Nothing is left after pruning, so there is nothing to check in.
                if (!chgTree.HasChildren)
                    return;

                Checkin.Try(orgId, repId, branchInfo.BranchId, 
                    branchInfo.Changeset, chgTree, user);

                Checkin.Perform(orgId, repId, branchInfo.BranchId, 
                    branchInfo.Changeset, chgTree, true, codiceLockTrId,  user);                
            }
            finally
            {
                LockCloudWorkspace.ReleaseLocks(codiceLockTrId);
            }
        }

        static ChangedNode GenerateChangedTreeForItem(
            TreeNode workingTree,
            CreateDirRequest createDirRequest)
        {
            ChangedNode result = ChangedTreeOperations.BuildChangedNode(workingTree);

            foreach (string path in createDirRequest.Dirs)
            {
                AddDir(result, path);
            }

            // Prunes the tree; an empty result after this means no checkin happens.
            ChangedTreeOperations.CutNodesFromTree(result);

            return result;
        }

        static void AddDir(ChangedNode result, string dirPath)
        {
            // Relative paths are made absolute, so "docs/api" becomes "/docs/api".
            if (!dirPath.StartsWith("/"))
                dirPath = "/" + dirPath;

            ChangedNode node = BuildChangedNode.FromPathAndCreateDirIfMissing(dirPath, result, false);

            // An existing directory is accepted silently. A file at the path throws and aborts the
            // whole request before any checkin.
            if (node.IsDirectory())
                return;

            throw new System.Exception(string.Format(
                "Path '{0}' is in use by a file. The dir cannot be created.", dirPath));
        }
    }
}
