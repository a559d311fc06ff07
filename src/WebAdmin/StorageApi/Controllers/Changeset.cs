/*
 * Serves read and delete requests on a single changeset of an organization's repository through
 * the server's item handler. Each public method resolves the numeric organization id from its
 * name, uses the implicit transaction and this machine's name, and wraps the handler call in
 * AuthenticatedCall.RunForOrganization together with the user and method call. ListFiles reads the
 * whole changeset tree recursively. GetFileEntries then walks that tree breadth-first to filter,
 * count and page the file entries. DeleteChangeset is the only method that first runs the
 * repository's write-abort check.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Merge;
using Codice.Utils;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.Controllers;
using WebAdmin.WorkspaceApi.Controllers;
using WebAdmin.StorageApi.Controllers.Models;
using WebAdmin.StorageApi.Controllers.Models.Response;
using WebAdmin.StorageApi.Controllers.Models.Requests;

using PlasticPipe.Server;

namespace WebAdmin.StorageApi.Controllers
{
    public static class Changeset
    {
        /// <summary>
        /// Returns the handler's ChangesetInfo for the changeset guid as it comes back. There is no
        /// not-found handling here, unlike GetChangesetModel.
        /// </summary>
        public static ChangesetInfo GetChangesetInfo(
            string organization,
            RepId repId,
            Guid csGuid,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate { return GetItemHandler().GetChangesetInfo(orgId, repId, csGuid, trId, user, clientMachine); },
                false);
        }

        /// <summary>
        /// Does the same lookup as GetChangesetInfo, but DoGetChangesetModel turns the result into
        /// an HTTP result: 200 with a StorageChangesetModel, or a not-found problem when the
        /// handler returns null.
        /// </summary>
        public static IActionResult GetChangesetModel(
            string organization,
            RepId repId,
            Guid csGuid,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall, 
                delegate
                {
                    return DoGetChangesetModel(organization, orgId, repId, csGuid, trId, user, clientMachine);
                },
                false);
        }

        public static bool DeleteChangeset(
           string organization,
           RepositoryInfo repInfo,
           long csetId,
           SEID user,
           PlasticMethodCall methodCall)
        {
            // Runs before the authenticated call, so the write-abort check happens before any
            // deletion is attempted.
            AbortWriteOperationIfNeeded.Check(organization, repInfo, methodCall);

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate { return GetItemHandler().DeleteChangeset(orgId, repInfo.Id, csetId, trId, user, clientMachine); },
                false);
        }

        public static ListChangesetTreeFilesResponse ListFiles(
            string organization,
            RepId repId,
            long csetId,
            int offset,
            int limit,
            string fileNameFilter,
            bool ignoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;
            // The tree is always read recursively from the root "/". IgnoreCase is added only when
            // requested, and the same flag later drives the filter comparison.
            TreeOptions treeOptions = TreeOptions.Recursive;
            if (ignoreCase)
            {
                treeOptions |= TreeOptions.IgnoreCase;
            }

            var tree = AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate { return GetItemHandler().GetChangesetTree(orgId, repId, csetId, "/", treeOptions, trId, user, clientMachine); },
                false);
            // A zero or negative limit means no page size. For example, limit 0 becomes
            // int.MaxValue, so every file after the offset is returned.
            if (limit <= 0)
            {
                limit = int.MaxValue;
            }

            // total counts every file that matches the filter, regardless of offset and limit.
            List<ListChangesetTreeFilesResponse.FileEntry> files = GetFileEntries(tree, offset, limit, fileNameFilter, ignoreCase, out int total);

            return new ListChangesetTreeFilesResponse()
            {
                Total = total,
                Files = files
            };
        }

        private static IActionResult DoGetChangesetModel(
            string organization,
            uint orgId,
            RepId repId,
            Guid csGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            ChangesetInfo changesetInfo = GetItemHandler().GetChangesetInfo(orgId, repId, csGuid, trId, user, clientMachine);
            if (changesetInfo == null)
            {
                return BuildProblemResult.FromNotFoundMessage($"The changeset {csGuid} was not found");
            }

            // ChangesetId is narrowed to int. BranchGuid is resolved from the branch's numeric
            // object id, and Owner turns the SEID into a name through the shared resolver.
            return new OkObjectResult(new StorageChangesetModel()
            {
                Guid = csGuid,
                ChangesetId = (int)changesetInfo.ChangesetId,
                BranchGuid = Codice.CM.Data.DataQueryFactory.Get().GetGuidFromObjectId(orgId, repId, changesetInfo.BranchId, Codice.CM.Common.ObjectType.Branch),
                Comment = changesetInfo.Comment,
                Date = changesetInfo.UtcTimeStamp,
                Owner = mSeidNameResolver.ResolveSeidName(organization, changesetInfo.Owner),
            });
        }

        /// <summary>
        /// Breadth-first walk. Files directly under a directory are emitted in Children order, and
        /// subdirectories are queued to be visited after the current level. A null tree, or a root
        /// without children, gives an empty list and total 0.
        /// </summary>
        private static List<ListChangesetTreeFilesResponse.FileEntry> GetFileEntries(
            TreeNode tree,
            int offset,
            int limit,
            string nameFilter,
            bool ignoreCase,
            out int total)
        {
            total = 0;
            var result = new List<ListChangesetTreeFilesResponse.FileEntry>();
            if (tree == null || !tree.HasChildren)
            {
                return result;
            }

            var queue = new Queue<NodeWithPath>();
            // The root carries an empty path, so its files become "/name" and nested files
            // "/dir/name".
            queue.Enqueue(new NodeWithPath(string.Empty, tree));
            StringComparison nameComparison = ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;

            int currentOffset = offset;
            while (queue.Count > 0)
            {
                NodeWithPath nodeWithPath = queue.Dequeue();
                foreach (TreeNode child in nodeWithPath.Node.Children)
                {
                    // Any node with children is only descended into; it never produces an entry of
                    // its own.
                    if (child.HasChildren)
                    {
                        queue.Enqueue(new NodeWithPath($"{nodeWithPath.Path}/{child.Name}", child));
                        continue;
                    }

                    // Skips leaves without revision data and childless directories, so only files
                    // are counted.
                    if (child.RevInfo == null || child.IsDirectory())
                    {
                        continue;
                    }

                    if (!NameMatchesFilter(nodeWithPath.Path, child.Name, nameFilter, nameComparison, out string fullPath))
                    {
                        continue;
                    }

                    // Counted before paging, so total includes files skipped by the offset or
                    // dropped past the limit.
                    total++;

                    // The decrement happens after the test. With offset 2, the first two matches
                    // see 2 and 1 and are skipped; the third sees 0 and is kept. With limit 3 and
                    // 10 matches, matches 3 to 5 are returned and total is 10, because the walk
                    // still runs to the end to keep counting.
                    if (currentOffset-- > 0 || result.Count >= limit)
                    {
                        continue;
                    }

                    result.Add(new ListChangesetTreeFilesResponse.FileEntry()
                    {
                        Path = fullPath ?? $"{nodeWithPath.Path}/{child.Name}",
                        Size = child.RevInfo.Size,
                        Hash = Convert.ToBase64String(child.RevInfo.Hash.Hash),
                        HashAlgorithm = child.RevInfo.Hash.HashAlgorithm,
                        RevisionGuid = child.RevInfo.GUID
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// A null or empty filter matches everything and leaves fullPath null. Otherwise the filter
        /// is a substring test on the whole path; for example, "src/" matches both "/src/a.cs" and
        /// "/lib/src/b.cs".
        /// </summary>
        private static bool NameMatchesFilter(string cmPath, string name, string filter, StringComparison nameComparison, out string fullPath)
        {
            if (string.IsNullOrEmpty(filter))
            {
                fullPath = null;

                return true;
            }

            fullPath = $"{cmPath}/{name}";

            return fullPath.Contains(filter, nameComparison);
        }

        /// <summary>
        /// Pairs a queued node with its path from the root, since the walk only reads each node's
        /// own Name.
        /// </summary>
        struct NodeWithPath
        {
            internal NodeWithPath(string path, TreeNode node)
            {
                Path = path;
                Node = node;
            }

            internal readonly string Path;
            internal readonly TreeNode Node;
        }

        /// <summary>
        /// The service is looked up from ServiceGarage on every call rather than being held in a
        /// field.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");
        }

        /// <summary>
        /// A single resolver instance shared by all requests.
        /// </summary>
        static readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
