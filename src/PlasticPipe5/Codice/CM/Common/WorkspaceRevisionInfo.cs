/*
 * Builds workspace revision records from workspace tree nodes. FromTreeNode joins the node name
 * onto a base path and passes the result to FromTreeNodeWithPathCalculated. That method copies the
 * node's repository spec and makes a field-by-field copy of its revision, replacing the timestamp
 * with the node's own. ObjId keeps its -1 default.
 */
namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Used to store a revision in the workspace
    /// </summary>
    [System.Serializable]
    public class WorkspaceRevisionInfo : ObjectInfo
    {
        public long ObjId = -1;
        public RepositorySpec RepSpec;
        public RevisionInfo RevInfo;
        public string wkPath;

        static public WorkspaceRevisionInfo FromTreeNodeWithPathCalculated(
            string path,
            WorkspaceTreeNode node)
        {
            WorkspaceRevisionInfo wkRev = new WorkspaceRevisionInfo();
            wkRev.wkPath = path;
            wkRev.RevInfo = BuildNewRevInfo(
                node.RevInfo, node.Timestamp);
            wkRev.RepSpec = node.RepSpec; 
            // The owner is taken only when the node has a revision; otherwise it keeps its
            // default.
            if (node.RevInfo != null)
                wkRev.Owner = node.RevInfo.Owner;

            return wkRev;
        }

        static public WorkspaceRevisionInfo FromTreeNode(
            string basepath,
            WorkspaceTreeNode node)
        {
            string srcPath;

            // An unnamed node uses the base path itself; e.g. base "c:\wk" and name "src" give
            // "c:\wk\src".
            if (node.Name != "")
                srcPath = System.IO.Path.Combine(basepath, node.Name);
            else
                srcPath = basepath;

            return FromTreeNodeWithPathCalculated(srcPath, node);
        }

        static RevisionInfo BuildNewRevInfo(
            RevisionInfo rev,
            System.DateTime wkDate)
        {
            // A node without a revision yields a record with a null RevInfo.
            if (rev == null)
                return null;
            RevisionInfo revInfo = new RevisionInfo();
            revInfo.BranchId = rev.BranchId;
            revInfo.Changeset = rev.Changeset;
            revInfo.CheckedOut = rev.CheckedOut;
            revInfo.Comment = rev.Comment;
            revInfo.FIdAcl = rev.FIdAcl;
            revInfo.FIdOwner = rev.FIdOwner;
            revInfo.GUID = rev.GUID;
            revInfo.Hash = rev.Hash;
            revInfo.Id = rev.Id;
            revInfo.ItemId = rev.ItemId;
            revInfo.Owner = rev.Owner;
            revInfo.ParentId = rev.ParentId;
            revInfo.RepId = rev.RepId;
            revInfo.Size = rev.Size;
            revInfo.Type = rev.Type;
            // The copy's timestamp comes from the workspace node, not from the source revision.
            revInfo.UtcTimeStamp = wkDate;
            return revInfo;
        }
    }
}
