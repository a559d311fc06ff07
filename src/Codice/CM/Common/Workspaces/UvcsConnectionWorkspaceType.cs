/*
 * Workspace kinds: Standard 0, PartialFullUpdate 1, Partial 2, by implicit numbering.
 */
namespace Codice.CM.Common.Workspaces
{
    public enum UvcsConnectionWorkspaceType : byte
    {
        Standard = 0,
        PartialFullUpdate,
        Partial,
    }
}
