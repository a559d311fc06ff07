/*
 * Declares marker operations on a repository: checking existence, creating, deleting, renaming,
 * marking a changeset, and looking up markers by id, by name or as a full list.
 */
namespace Codice.CM.Interfaces
{
    public interface IMarkerHandler
    {
        /// <summary>
        /// Takes a whole MarkerInfo rather than a name or id.
        /// </summary>
        bool CheckMarkerExists(
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.MarkerInfo mkInfo);

        Codice.CM.Common.MarkerInfo CreateMarker(
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.MarkerInfo mkInfo);

        /// <summary>
        /// Overload of CreateMarker that also takes a UTC time as ulong ticks; the overload above
        /// takes no time value.
        /// </summary>
        Codice.CM.Common.MarkerInfo CreateMarker(
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.MarkerInfo mkInfo,
            ulong utcTimeTicks);

        void DeleteMarker(
            Codice.CM.Common.RepId repId,
            long markerId);

        void RenameMarker(
            Codice.CM.Common.RepId repId,
            long markerId,
            string newName);

        /// <summary>
        /// Takes a marker id and a changeset id, both plain longs, within the given repository.
        /// </summary>
        void MarkChangeset(
            Codice.CM.Common.RepId repId,
            long markerId,
            long csetId);

        Codice.CM.Common.MarkerInfo GetMarkerInfo(
            Codice.CM.Common.RepId repId,
            long markerId);

        Codice.CM.Common.MarkerInfo GetMarkerInfoByName(
            Codice.CM.Common.RepId repId,
            string markerName);

        Codice.CM.Common.MarkerInfo[] GetMarkerList(Codice.CM.Common.RepId repId);
    }
}
