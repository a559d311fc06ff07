/*
 * Manages markers within a repository given by id: create, delete, rename, attach to a changeset,
 * and look up by id, name or full list.
 */
using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    public interface IMarkerHandler
    {
        MarkerInfo CreateMarker(long repId, MarkerInfo mkInfo);
        /// <summary>
        /// Same as the overload above, but also takes a UTC time in ticks.
        /// </summary>
        MarkerInfo CreateMarker(long repId, MarkerInfo mkInfo, ulong utcTimeTicks);
        void DeleteMarker(long repId, long markerId);

        void RenameMarker(long repId, long markerId, string newName);

        void MarkChangeset(long repId, long markerId, long csetId);

        MarkerInfo GetMarkerInfo(long repId, long markerId);
        MarkerInfo GetMarkerInfoByName(long repId, string markerName);
        MarkerInfo[] GetMarkerList(long repId);
    }
}
