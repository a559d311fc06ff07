/*
 * Immutable bundle of a merge result, its allowance and issue details, and the ancestor and
 * destination trees.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace WebAdmin.WebApi.Models
{
    public record MergeResultModel(
        MergeResult Result,
        bool ConflictsThatCannotBeSolved,
        bool MergeAllowed,
        string MergeIssues,
        TreeNode AncestorTree,
        TreeNode DstTree);
}
