/*
 * Server link service that creates links, records link realizations between two objects and
 * answers link queries by id, by name or as a full list. The queries go straight to the data query
 * layer and check no permissions. The static writers call CreateImportAuthor.ForRepId before
 * handing off to the security object creator. LinkObjects also validates endpoints for merge-style
 * links first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public class LinkHandler : IChain, IServerLinkHandler, ICmService
    {
        /// <summary>
        /// Other interface names are ignored, and so is any later target once one is stored, so the
        /// first chained handler wins.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName != "IServerLinkHandler")
                return;

            if (mChained != null)
                return;

            mChained = (IServerLinkHandler)dst;
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent calls set the flag once;
        /// ShutdownService only clears it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public static LinkInfo CreateLink(
            uint orgId,
			RepId repId,
            string linkName,
            string comment,
			Guid guid,
			SEID author,
            Guid trId,
            SEID user)
        {
            CreateImportAuthor.ForRepId(orgId, repId, user, author);

            return (SecurityManager.SecurityFactory.GetObjectCreator()).CreateLink(
				orgId, repId, linkName, comment, guid, author, trId);
        }

        public static long LinkObjects(
            uint orgId,
			RepId repId,
            string linkName,
            long srcObj,
            long dstObj,
            SEID author,
            Guid trId,
            SEID user)
        {
            // The link is looked up by name, so an unknown name fails with LK_NOT_FOUND before any
            // validation or write.
            LinkInfo linkInfo = DataQueryFactory.Get().FindLinkByName(orgId, repId, linkName);

            if (linkInfo == null)
                throw new CmException("LK_NOT_FOUND", linkName);

            AssertMergeObjectsAreChangesets(orgId, linkInfo.Name, repId, srcObj, dstObj);

            CreateImportAuthor.ForRepId(orgId, repId, user, author);

			// The realization is written under the link's id, not its name, and is attributed to
			// author when one is given and to the calling user otherwise.
			return SecurityManager.SecurityFactory.GetObjectCreator().CreateLinkRealization(orgId,
				repId, linkInfo.Id, srcObj, dstObj, 0, author != null ? author : user, trId);
        }

        /// <summary>
        /// Validation depends on the link name. cherrypick, cherrypicksubtractive, merge and
        /// interval need a changeset for both objects. intervalcherrypick and
        /// intervalcherrypicksubtractive need the source to be an interval realization and the
        /// destination a changeset. Any other name passes unchecked.
        /// </summary>
        static void AssertMergeObjectsAreChangesets(uint orgId, string linkName, RepId repId, long srcObj, long dstObj)
        {
            if (linkName == "cherrypick" || linkName == "cherrypicksubtractive" ||
                linkName == "merge" || linkName == "interval")
            {
                ChangesetInfo srcChangeset = DataQueryFactory.Get().FindChangesetByObjectId(orgId, repId, srcObj);
                ChangesetInfo dstChangeset = DataQueryFactory.Get().FindChangesetByObjectId(orgId, repId, dstObj);

                if (srcChangeset == null || dstChangeset == null)
                    throw new CmException("ERROR_LINKING_MERGE_NO_CHANGESET", dstObj);
            }
            else if (linkName == "intervalcherrypick" || linkName == "intervalcherrypicksubtractive")
            {
                LinkRealizationInfo lrInfo = DataQueryFactory.Get().FindLinkRealizationInfoByObjectId(
                    orgId, repId, srcObj);

                // Here srcObj is looked up as a link realization rather than a changeset, so an
                // interval cherry pick builds on an existing interval link.
                if (lrInfo.LinkName != "interval")
                    throw new CmException("ERROR_LINKING_MERGE_NO_LINK", dstObj);

                ChangesetInfo dstChangeset = DataQueryFactory.Get().FindChangesetByObjectId(orgId, repId, dstObj);

                if (dstChangeset == null)
                    throw new CmException("ERROR_LINKING_MERGE_NO_CHANGESET", dstObj);
            }
        }

        /// <summary>
        /// Returns true only when some lnkName realization into dstObj has as its source an
        /// interval realization between initObj and finalObj. Example: interval realization 42
        /// spans initObj to finalObj, and a realization into dstObj has source 42, so the result is
        /// true. A null or empty result from either query gives false.
        /// </summary>
        public static bool ExistsIntervalTo(
            uint orgId, RepId repId, string lnkName, long initObj, long finalObj, long dstObj)
        {
            List<LinkRealizationInfo> links = DataQueryFactory.Get().FindLinkRealizationsToObj(orgId, repId, dstObj, lnkName);

            if (links == null || links.Count == 0)
                return false;

            List<LinkRealizationInfo> intervalLinks = DataQueryFactory.Get().FindLinkRealizations(orgId, repId, initObj, finalObj, "interval");

            if (intervalLinks == null || intervalLinks.Count == 0)
                return false;

            // Compares every pair and stops at the first match.
            foreach (LinkRealizationInfo link in links)
            {
                foreach (LinkRealizationInfo intervalLink in intervalLinks)
                {
                    if (link.SourceObject.Id == intervalLink.Id)
                        return true;
                }
            }

            return false;
        }

        // IServerLinkHandler

        public LinkInfo GetLinkInfo(
            uint orgId, RepId repId,
            long linkId, Guid trId,
            SEID user, string clientMachine)
        {
            // The query methods ignore trId, user and clientMachine.
            return DataQueryFactory.Get().FindLinkById(orgId, repId, linkId);
        }

        public LinkInfo GetLinkInfoByName(
            uint orgId, RepId repId,
            string linkName, Guid trId,
            SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().FindLinkByName(orgId, repId, linkName);
        }

        public LinkInfo[] GetLinkList(
            uint orgId, RepId repId,
            Guid trId,
            SEID user, string clientMachine)
        {
            List<LinkInfo> infos = DataQueryFactory.Get().GetLinkList(orgId, repId);
            return infos.ToArray();
        }

        private bool mbIsInitialized;
        private IServerLinkHandler mChained;
    }
}
