/*
 * Bundles the repository, revision, workspace, branch, workspace path and an on-current-workspace
 * flag for one revision checkout.
 */
namespace Codice.CM.Common
{
    [System.Serializable]
    public class RevisionCheckoutInfo
    {
        public Codice.CM.Common.RepositorySpec repSpec;
        public Codice.CM.Common.RevisionInfo revInfo;
        public Codice.CM.Common.WorkspaceInfo wkInfo;
        public string wkPath;
        public Codice.CM.Common.BranchInfo brInfo;
        public bool bIsOnCurrentWorkspace;
    }
}
