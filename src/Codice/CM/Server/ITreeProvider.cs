/*
 * Declares a TreeNode lookup by revision id within a transaction, with no repository id.
 */
namespace Codice.CM.Server
{
    public interface ITreeProvider
    {
        Codice.CM.Common.Tree.TreeNode GetTreeForRevision(uint orgId, long revId, System.Guid trId);
    }
}
