using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// Allows to inspect workspace items for changes.
    /// This basic component is common to both partial merges and checkins.
    /// </summary>
    public interface IChangesFinder
    {
        /// <summary>
        /// An itemId is only looked up together with its mount point, and it is typed as object.
        /// </summary>
        CheckinItemData GetCiData(MountPointId mountId, object itemId);

        bool IsItemChanged(MountPointId mountId, object itemId);
    }
}
