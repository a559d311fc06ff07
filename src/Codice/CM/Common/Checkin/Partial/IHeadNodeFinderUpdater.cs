using Codice.CM.Common.Tree;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// It contains all items of the workspace internally. This class is responsible for keeping
    /// the image of the workspace up to date.
    /// This basic component is common to both partial merges and checkins.
    /// </summary>
    public interface IHeadNodeFinderUpdater
    {
        void UpdateItem(object itemId, TreeNode node);

        /// <summary>
        /// This overload also names the parent item; both overloads take the node to store for
        /// itemId.
        /// </summary>
        void UpdateItem(object parentItemId, object itemId, TreeNode node);

        void RemoveItem(object itemId);
    }

}
