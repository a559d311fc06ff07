/*
 * Declares marker operations on a repository: an existence check, creation, delete, rename,
 * MarkChangeset with a markerId and a csetId, and lookups. Every method takes orgId and a RepId
 * first and trId, user and clientMachine last. Most methods address a marker by a long markerId.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerMarkerHandler : Codice.CM.Server.ICmService
    {
        /// <summary>
        /// Takes a whole MarkerInfo, as CreateMarker does. CheckBranchExists, by contrast, has no
        /// RepId parameter.
        /// </summary>
        bool CheckMarkerExists(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// CreateMarker has two overloads, like CreateBranch. This one takes no time, and the next
        /// adds a ulong utcTimeTicks before author.
        /// </summary>
        MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteMarker(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine);

        void RenameMarker(
            uint orgId,
            RepId repId,
            long markerId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine);

        void MarkChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long csetId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Looks up by a long markerId. GetMarkerInfoByName takes a string instead, and
        /// GetMarkerList returns an array of MarkerInfo.
        /// </summary>
        MarkerInfo GetMarkerInfo(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine);

        MarkerInfo GetMarkerInfoByName(
            uint orgId,
            RepId repId,
            string markerName,
            Guid trId,
            SEID user,
            string clientMachine);

        MarkerInfo[] GetMarkerList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
