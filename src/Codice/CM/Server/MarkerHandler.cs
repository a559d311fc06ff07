/*
 * Serves label operations on a repository: checking that a name exists, creating, deleting and
 * renaming labels, moving a label to another changeset, and looking labels up by id, by name or
 * all at once. The public methods that change data validate through DataQueryFactory lookups,
 * write through DataStoreFactory or the security object creator, and then write an audit entry.
 * The internal static Do methods hold the validation and the change without auditing. Failed
 * checks are raised as CmException with a message key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using SecurityManager;
using Codice.Audit;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class MarkerHandler : IChain, IServerMarkerHandler, ICmService
    {
        // Chain interface
        public void Chain(object dst, string interfaceName)
        {
            // Only the first handler chained under IServerMarkerHandler is kept; later calls are
            // ignored.
            if (interfaceName == "IServerMarkerHandler" && mChained == null)
            {
                mChained = (IServerMarkerHandler)dst;
            }
        }

        // ICmService interface
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            // The method is synchronized on the instance; repeated calls return early until
            // ShutdownService clears the flag.
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        // IServerMarkerHandler
        public bool CheckMarkerExists(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Matches by name only; the other fields of mkInfo are not consulted.
            MarkerInfo oldMkInfo = DataQueryFactory.Get().FindMarkerByName(orgId, repId, mkInfo.Name);

            return oldMkInfo != null;
        }

        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Passes 0 as utcTimeTicks, which goes unchanged to the object creator.
            return CreateMarker(orgId, repId, mkInfo, 0, author, trId, user, clientMachine);
        }

        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            MarkerInfo markerInfo =
                DoCreateMarker(orgId, repId, mkInfo, utcTimeTicks, user, author);

            // The audit message reads the returned marker, so it reports that object's id and
            // changeset.
            Audit.Log.Write(AuditEvent.MarkerChange, orgId, repId, user, clientMachine,
                "New label: {0} ({1}) applied to changeset {2}",
                markerInfo.Name, markerInfo.Id, markerInfo.Changeset);

            return markerInfo;
        }

        internal static MarkerInfo DoCreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks,
            SEID user,
            SEID author)
        {
            // Names must be unique within the repository; a duplicate raises MK_ALREADY_EXISTS
            // before anything is written.
            MarkerInfo oldMkInfo = DataQueryFactory.Get().FindMarkerByName(orgId, repId, mkInfo.Name);
            if (oldMkInfo != null)
                throw new CmException("MK_ALREADY_EXISTS", mkInfo.Name);

            // A changeset of -1 skips the existence check, so a label can be created without
            // naming an existing changeset.
            if (mkInfo.Changeset != -1)
            {
                ExistingCsetChecker.CheckChangesetExists(
                    orgId, repId, mkInfo.Changeset, "CHANGESET_DOESNTEXIST");
            }

            CreateImportAuthor.ForRepId(orgId, repId, user, author);

            // When author is null, the calling user is recorded as the author.
            return SecurityFactory.GetObjectCreator().CreateMarker(
                orgId, repId, mkInfo.Name, mkInfo.Changeset,
                mkInfo.Comment, utcTimeTicks, author != null ? author : user);
        }

        public void DeleteMarker(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            log.Debug("Deleting marker");

            // The lookup both gives LB_NOT_FOUND for a bad id and keeps the name for the audit
            // entry written after the row is deleted.
            MarkerInfo mkInfo = DataQueryFactory.Get().FindMarkerById(orgId, repId, markerId);
            if (mkInfo == null)
                throw new CmException("LB_NOT_FOUND");

            DataStoreFactory.Get().DeleteMarkerFull(orgId, repId, markerId);

            Audit.Log.Write(AuditEvent.MarkerDelete, orgId, repId, user, clientMachine,
                "Label deleted: '{0}' ({1})", mkInfo.Name, mkInfo.Id);
        }

        public void RenameMarker(
            uint orgId,
            RepId repId,
            long markerId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine)
         {
            // The new name is checked before the id, so renaming a label to its own current name
            // fails with MK_ALREADY_EXISTS instead of succeeding.
            MarkerInfo mkInfo = DataQueryFactory.Get().FindMarkerByName(orgId, repId, newName);
            if (mkInfo != null)
                throw new CmException("MK_ALREADY_EXISTS", newName);

            // The old record is read before the rename so the audit entry can report the previous
            // name.
            MarkerInfo oldMkInfo = DataQueryFactory.Get().FindMarkerById(orgId, repId, markerId);
            if (oldMkInfo == null)
                throw new CmException("LB_NOT_FOUND");

            DataStoreFactory.Get().RenameMarker(orgId, repId, markerId, newName);

            Audit.Log.Write(AuditEvent.MarkerChange, orgId, repId, user, clientMachine,
                "Label '{0}' renamed to '{1}' ({2})", oldMkInfo.Name, newName, markerId);
        }

        public void MarkChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long csetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            MarkerInfo markInfo = DoMarkChangeset(orgId, repId, markerId, csetId);

            Audit.Log.Write(AuditEvent.MarkerChange, orgId, repId, user, clientMachine,
                "Label '{0}' ({1}) applied to changeset {2}",
                markInfo.Name, markInfo.Id, csetId);
        }

        internal static MarkerInfo DoMarkChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long csetId)
        {
            // The label is checked before the changeset, so a missing label is reported even when
            // the changeset is missing too.
            MarkerInfo markerInfo = DataQueryFactory.Get().FindMarkerById(orgId, repId, markerId);

            if (markerInfo == null)
                throw new CmException("LB_NOT_FOUND");

            ExistingCsetChecker.CheckChangesetExists(
                orgId, repId, csetId, "CHANGESET_DOESNTEXIST");

            DataStoreFactory.Get().UpdateMarkerChangeset(
                orgId, repId, markerInfo.Id, csetId);

            // The returned object is updated by hand to match the stored change, so
            // MarkChangeset's audit entry shows the new changeset without another query.
            markerInfo.Changeset = csetId;
            return markerInfo;
        }

        public MarkerInfo GetMarkerInfo(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().FindMarkerById(orgId, repId, markerId);
        }

        public MarkerInfo GetMarkerInfoByName(
            uint orgId,
            RepId repId,
            string markerName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().FindMarkerByName(orgId, repId, markerName);
        }

        public MarkerInfo[] GetMarkerList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            List<MarkerInfo> mkList = DataQueryFactory.Get().GetMarkerList(orgId, repId);

            // An empty or missing list comes back as null, not as an empty array, so callers must
            // check for null.
            if (mkList == null || mkList.Count == 0)
                return null;

            return mkList.ToArray();
        }

        bool mbIsInitialized = false;

        IServerMarkerHandler mChained;

        private static readonly ILog log = LogManager.GetLogger(typeof(MarkerHandler));
    }
}
