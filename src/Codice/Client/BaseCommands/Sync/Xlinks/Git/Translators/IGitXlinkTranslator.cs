/*
 * Converts between Git foreign xlink nodes and xlinks: builds new or edited xlinks from a foreign
 * node, builds a foreign node from an xlink under a root repository and changeset, and compares
 * target repositories.
 */
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public interface IGitXlinkTranslator
    {
        Xlink GetNewXlink(TreeForeignXlink foreignXlink);

        Xlink GetEditedXlink(
            TreeForeignXlink foreignXlink,
            Xlink parent);

        TreeForeignXlink GetForeignXlinkNode(Xlink xlink, string rootRepName, long rootCset);

        bool IsSameTargetRepository(TreeForeignXlink foreignXlink, Xlink xlink);
    }
}
