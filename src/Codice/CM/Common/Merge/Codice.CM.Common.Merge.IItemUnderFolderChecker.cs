/*
 * Declares an internal check of whether an item, by path and id, lies under a folder item.
 */
namespace Codice.CM.Common.Merge
{
    internal interface IItemUnderFolderChecker
    {
        bool IsItemUnderFolder(
            string itemPath,
            object itemId,
            object folderItemId);
    }
}
