/*
 * Kinds of change found for a child item in a diff, with Undefined listed last.
 */
namespace Codice.Client.BaseCommands.Differences
{
    public enum ChildrenItemChangeType
    {
        Removed,
        Renamed,
        Added,
        ModifiedFilePerm,
        ModifiedRevisionId,
        ModifiedXlinkTarget,
        Undefined
    }
}
