/*
 * Declares marker operations scoped to a repository: existence check, creation, deletion,
 * renaming, pointing a marker at a changeset, and lookup by id, by name or as a full list.
 */
using System;
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IMarkerHandler
    {
        bool CheckMarkerExists(RepId repId, MarkerInfo mkInfo);
        MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo);
        /// <summary>
        /// Same as the two-argument overload, but the caller supplies the time value.
        /// </summary>
        MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo, UInt64 utcTimeTicks);
        void DeleteMarker(RepId repId, long markerId);
        void RenameMarker(RepId repId, long markerId, string newName);
        void MarkChangeset(RepId repId, long markerId, long csetId);
        MarkerInfo GetMarkerInfo(RepId repId, long markerId);
        MarkerInfo GetMarkerInfoByName(RepId repId, string markerName);
        MarkerInfo[] GetMarkerList(RepId repId);
    }
}
