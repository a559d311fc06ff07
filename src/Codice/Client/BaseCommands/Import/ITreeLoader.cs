/*
 * Loads the tree for a given changeset id.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    public interface ITreeLoader
    {
        TreeNode LoadTree(long csId);
    }
}
