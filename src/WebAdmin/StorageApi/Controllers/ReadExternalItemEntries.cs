/*
 * Loads the external item entries stored in a changeset's /references.json file. Read resolves the
 * organization id and runs DoRead inside AuthenticatedCall.RunForOrganization. DoRead finds the
 * file in the changeset tree, copies its revision data into memory and parses it with
 * ExternalItemEntriesStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using WebAdmin.StorageApi.Controllers.Models;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;


namespace WebAdmin.StorageApi.Controllers
{
    public static class ReadExternalItemEntries
    {
        public static List<ExternalItemEntry> Read(
            string organization,
            RepId repId,
            long changesetId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => DoRead(orgId, repId, changesetId, trId, user, clientMachine)
            );
        }

        static List<ExternalItemEntry> DoRead(
            uint orgId,
            RepId repId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine
            )
        {
            var node = GetItemHandler().GetChangesetTree(
                orgId,
                repId,
                changesetId,
                ExternalItemEntriesStorage.FILE_PATH,
                TreeOptions.Recursive,
                trId,
                user,
                clientMachine);

            // Null tells the caller the changeset has no such file, which is distinct from an
            // empty list.
            if (node == null || node.RevInfo == null)
                return null;

            // A zero-size file gives an empty list, since deserializing empty content would throw
            // a JsonException.
            if (node.RevInfo.Size == 0)
                return new List<ExternalItemEntry>(0);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                DataFromDB.WriteToStream(orgId, repId, node.RevInfo.Id, memoryStream, user);

                // Writing leaves the position at the end; rewinding lets the deserializer read
                // from the first byte.
                memoryStream.Seek(0, SeekOrigin.Begin);

                return ExternalItemEntriesStorage.Deserialize(memoryStream);
            }
        }

        /// <summary>
        /// Service lookup by name on each call, as in FileContent.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return ServiceGarage.Get().FindService<IServerItemHandler>(
                "ItemHandler");
        }
    }
}
