/*
 * Classifies each client file as deleted, up to date or out of date against the head changeset the
 * caller names. It creates one response entry per request file, in request order. It then looks up
 * the revisions the client holds by their GUIDs and loads the whole tree at mainHeadChangeset.
 * Finally it compares, index by index, the node found at each file's path with the revision found
 * for that file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public class CheckVersion
    {
        internal static CheckVersionResponse Check(
            string organization,
            RepId repId,
            long mainHeadChangeset,
            List<CheckVersionRequest.File> files,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            CheckVersionResponse returnCheckVersionResponse = new CheckVersionResponse();

            returnCheckVersionResponse.Files = new List<CheckVersionResponse.File>(files.Count);

            List<CheckVersionRequest.File> filesForQuery =
                new List<CheckVersionRequest.File>();

            List<CheckVersionResponse.File> filesForResponse =
                new List<CheckVersionResponse.File>();

            // Every request file gets exactly one response entry, so response order equals request
            // order, and index i pairs them in the comparison loop.
            foreach (CheckVersionRequest.File file in files)
            {
                CheckVersionResponse.File fileToBeUpdated = new CheckVersionResponse.File();
                returnCheckVersionResponse.Files.Add(fileToBeUpdated);

                filesForQuery.Add(file);
                filesForResponse.Add(fileToBeUpdated);
            }

            // Empty input returns an empty file list before any server query.
            if (filesForResponse.Count == 0)
                return returnCheckVersionResponse;

            // This list is indexed by i below, so it must line up one to one with filesForQuery.
            List<RevisionInfo> revsInServer = 
                ObjectFinder.FindRevisionsByGuid(organization, repId, filesForQuery.Select(c => c.CurrentRevisionGuid).ToList(), seid, methodCall);

            TreeNode workspaceTree = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                delegate
                {
                    return GetItemHandler().GetChangesetTree(
                        Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization), 
                        repId, 
                        mainHeadChangeset,
                        "/", 
                        TreeOptions.Recursive, 
                        Constants.IMPLICIT_TRANSACTION, 
                        seid, 
                        CmEnvironment.MachineName);
                });

            for (int i = 0; i < filesForResponse.Count; i++)
            {
                TreeNode wktNode = TreeWalker.GetNodeForPath(filesForQuery[i].Path, workspaceTree);

                // A file is Deleted when nothing is at its path, the node has no revision, or the
                // path now holds a different item than the one the client's revision belongs to.
                if (wktNode == null || wktNode.RevInfo == null ||
                    (revsInServer[i] != null && !wktNode.ItemId.Equals(revsInServer[i].ItemId)))
                    filesForResponse[i].Status = CheckVersionResponse.StatusType.Deleted;
                else if (revsInServer[i] != null && wktNode.RevInfo.Id == revsInServer[i].Id)
                    filesForResponse[i].Status = CheckVersionResponse.StatusType.UpToDate;
                else
                {
                    // Reached when the client's revision was not found or differs from the tree's.
                    // For example, the client holds revision 10 of item 5 and the tree has
                    // revision 12 of item 5 at that path, so the size and GUID of revision 12 are
                    // returned.
                    filesForResponse[i].Status = CheckVersionResponse.StatusType.OutOfDate;
                    filesForResponse[i].Size = wktNode.RevInfo.Size;
                    filesForResponse[i].HeadRevisionGuid = wktNode.RevInfo.GUID;
                    filesForResponse[i].HeadPath = filesForQuery[i].Path;
                }
            }

            return returnCheckVersionResponse;
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.
                Get().FindExternalService("ItemHandler");
        }
    }
}
