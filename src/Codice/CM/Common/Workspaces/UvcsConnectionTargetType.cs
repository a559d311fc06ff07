/*
 * Target kinds numbered implicitly: Branch 0, Changeset 1, Label 2, Shelve 3.
 */
namespace Codice.CM.Common.Workspaces
{
    public enum UvcsConnectionTargetType : byte
    {
        Branch = 0,
        Changeset,
        Label,
        Shelve
    }
}
