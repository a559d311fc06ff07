using System;

using Codice.CM.Common.Tree;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// Manages all items inside the workspace. It is the look-up table that gives the current data for
    /// an item (including its path and revision) in a specific point in time.
    /// This basic component is common to both partial merges and checkins.
    /// </summary>
    public interface IHeadNodeFinder
    {
        /// <summary>
        /// Returns true of the given item is already in the tree.
        /// </summary>
        bool ContainsItem(object itemId, string cmPath);

        /// <summary>
        /// Asks whether itemId lies under folderItemId; both ids are untyped objects, as in
        /// ContainsItem.
        /// </summary>
        bool IsItemUnderFolder(object itemId, object folderItemId);

        /// <summary>
        /// The path is a ReadOnlySpan&lt;char&gt;, so callers can pass a slice of a longer path
        /// without allocating a string.
        /// </summary>
        TreeNode GetItemNode(object itemId, ReadOnlySpan<char> cmPath);
    }

}
