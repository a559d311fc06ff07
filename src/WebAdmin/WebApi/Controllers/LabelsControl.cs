/*
 * Creates, renames and deletes labels, and labels the changesets referenced by a tree's xlinks.
 * Each operation resolves the organization id from its name and runs the marker, repository or
 * item handler call inside AuthenticatedCall.RunForOrganization with the caller's SEID and method
 * call. Handlers are looked up by service name on each use. Label names are checked against
 * InvalidChars.ForLabelNames before any handler call, and the xlink helper creates labels through
 * Create, so the check applies there too.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;
using Codice.CM.Common;
using WebAdmin.WebApi.Requests;
using WebAdmin.WebApi.Controllers.Queries;
using Codice.CM.Server;
using Codice.CM.Common.Tree;
using System.Linq;
using Codice.Utils;

namespace WebAdmin.WebApi.Controllers
{
    internal static class LabelsControl
    {
        internal static MarkerInfo Create(
            string organization,
            RepId repId,
            CreateLabelRequest labelRequest,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A name containing any forbidden character is rejected with an ArgumentException that
            // lists them comma-separated, before the marker handler is reached; a null name throws
            // from IndexOfAny instead.
            if (labelRequest.Name.IndexOfAny(InvalidChars.ForLabelNames) != -1)
                throw new ArgumentException(
                    "Name cannot contain any of the following characters: " +
                    string.Join<char>(',', InvalidChars.ForLabelNames));

            MarkerInfo mkInfo = new MarkerInfo
            {
                RepId = repId,
                Name = labelRequest.Name,
                Changeset = labelRequest.Changeset,
                Comment = labelRequest.Comment
            };

            // The organization id is resolved inside the lambda, so that lookup runs as part of
            // the authenticated call; the SEID is passed to CreateMarker twice.
            return AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetMarkerHandler().CreateMarker(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    mkInfo,
                    seid,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName),
                false);
        }

        internal static void Rename(
            string organization,
            RepId repId,
            long labelId,
            string newName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Rename applies the same character check as Create, to the new name.
            if (newName.IndexOfAny(InvalidChars.ForLabelNames) != -1)
                throw new ArgumentException(
                    "Name cannot contain any of the following characters: " +
                    string.Join<char>(',', InvalidChars.ForLabelNames));

            AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetMarkerHandler().RenameMarker(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    labelId,
                    newName,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName),
                false);
        }

        internal static void Delete(
            string organization,
            RepId repId,
            long labelId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Delete has no name to validate and goes straight to the marker handler.
            AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetMarkerHandler().DeleteMarker(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    labelId,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName),
                false);
        }

        public static void CreateXLinkLabels(
            string organization,
            string name,
            string comment,
            List<Xlink> xlinksInTree,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // This map holds changeset ids, grouped by the repository each xlink refers to.
            Dictionary<RepositoryInfo, IList<long>> branchIdsByRepository =
                new Dictionary<RepositoryInfo, IList<long>>();

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            foreach (Xlink xlink in xlinksInTree)
            {
                // Xlinks that are not writable or not relative to the server are skipped and get
                // no label.
                if (!xlink.Writable
                    || !xlink.RelativeServer)
                {
                    continue;
                }

                RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                    organization,
                    seid,
                    methodCall,
                    () => GetRepositoryHandler().GetRepositoryInfo(
                        orgId, xlink.RepSpec.Name, seid, clientMachine),
                    false);

                // A repository or changeset that cannot be resolved just skips that xlink; no
                // error is raised.
                if (repInfo == null)
                {
                    continue;
                }

                ChangesetInfo changesetInfo = AuthenticatedCall.RunForOrganization(
                    organization,
                    seid,
                    methodCall,
                    () => GetItemHandler().GetChangesetInfo(
                        orgId,
                        repInfo.Id,
                        xlink.ChangesetGuid,
                        Constants.IMPLICIT_TRANSACTION,
                        seid,
                        clientMachine),
                    false);

                if (changesetInfo == null)
                {
                    continue;
                }

                // The first changeset found for a repository creates its list and later ones are
                // appended, so each list follows the order of xlinksInTree.
                if (!branchIdsByRepository.ContainsKey(repInfo))
                {
                    branchIdsByRepository.Add(repInfo, new List<long>());
                }

                branchIdsByRepository[repInfo].Add(changesetInfo.ChangesetId);
            }

            foreach ((RepositoryInfo repInfo, IList<long> changesets) in branchIdsByRepository)
            {
                // Labels are created from the last collected changeset to the first. One changeset
                // in a repository gets the plain name; several get their index, so for name "rel"
                // and ids [10, 25] the labels are rel(1) on 25, created first, then rel(0) on 10.
                for (int i = changesets.Count - 1; i >= 0; i--)
                {
                    string finalName = name;

                    if (changesets.Count != 1)
                    {
                        finalName = $"{name}({i})";
                    }

                    // The long changeset id is narrowed to int for the request, and going through
                    // Create re-checks the name and runs a separate authenticated call for each
                    // label.
                    Create(organization, repInfo.Id, new CreateLabelRequest
                    {
                        Changeset = (int)changesets[i],
                        Comment = comment,
                        Name = finalName
                    }, seid, methodCall);
                }
            }
        }

        /// <summary>
        /// Each getter fetches a handler by service name and casts it to the handler interface; a
        /// registered service of another type makes the cast throw InvalidCastException.
        /// </summary>
        private static Codice.CM.Interfaces.IServerMarkerHandler GetMarkerHandler()
        {
            return (Codice.CM.Interfaces.IServerMarkerHandler)
                ServiceGarage.Get().FindExternalService("MarkerHandler");
        }

        private static Codice.CM.Interfaces.IServerRepositoryHandler GetRepositoryHandler()
        {
            return (Codice.CM.Interfaces.IServerRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
        }

        private static Codice.CM.Interfaces.IServerItemHandler GetItemHandler()
        {
            return (Codice.CM.Interfaces.IServerItemHandler)
                ServiceGarage.Get().FindExternalService("ItemHandler");
        }
    }
}
