/*
 * Wraps server branch-handler calls for the storage API, so branches in an organization's
 * repository can be read, created and deleted. Each public method turns the organization name into
 * its numeric id. It then runs the handler call inside AuthenticatedCall.RunForOrganization for
 * the given user and method call, using the implicit transaction and the local machine name.
 * Creation and deletion also pass through AbortWriteOperationIfNeeded.Check before the handler
 * writes anything. Handlers are looked up from ServiceGarage on each use. Creation turns the
 * returned BranchInfo into a StorageBranchModel with the owner's name resolved.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.StorageApi.Controllers.Models;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.StorageApi.Controllers
{
    /// <summary>
    /// Provides methods to retrieve and manage branch information in the Codice
    /// version control system.
    /// </summary>
    public static class Branch
    {
        /// <summary>
        /// Retrieves information about a branch.
        /// </summary>
        /// <param name="organization">Organization name.</param>
        /// <param name="repId">Repository identifier.</param>
        /// <param name="brGuid">Branch GUID.</param>
        /// <param name="user">User identifier (SEID).</param>
        /// <param name="methodCall">Plastic method call context.</param>
        /// <returns>Branch information.</returns>
        public static BranchInfo GetBranchInfo(
            string organization,
            RepId repId,
            Guid brGuid,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // Here the organization id is resolved before entering the authenticated call, while
            // CreateBranch and DeleteBranch resolve it inside their lambdas.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            // The transaction id and machine name are captured in locals so the lambda below only
            // reads fixed values.
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () =>
                {
                    return GetBranchHandler().GetBranchInfo(
                        orgId, repId, brGuid, trId, user, clientMachine);
                });
        }

        /// <summary>
        /// Creates a new branch in the specified repository.
        /// </summary>
        /// <param name="organization">Name of the organization.</param>
        /// <param name="repInfo">Repository information.</param>
        /// <param name="brGuid">GUID of the branch.</param>
        /// <param name="changesetGuid">GUID of the changeset to branch from.</param>
        /// <param name="comment">Branch creation comment.</param>
        /// <param name="user">User identifier (SEID).</param>
        /// <param name="methodCall">Plastic method call context.</param>
        /// <returns>Branch model with detailed information.</returns>
        public static StorageBranchModel CreateBranch(
            string organization,
            RepositoryInfo repInfo,
            Guid brGuid,
            Guid changesetGuid,
            string comment,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The private overload receives the same SEID as both author and acting user, so the
            // caller always becomes the branch author.
            BranchInfo branchInfo = AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () =>
                {
                    return CreateBranch(
                        organization,
                        Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization),
                        repInfo,
                        brGuid,
                        changesetGuid,
                        comment,
                        user,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName,
                        methodCall);
                });

            // ChangesetGuid is copied from the request, not from the handler result. When it was
            // Guid.Empty the branch was created on changeset id 0, yet the model still reports the
            // empty GUID.
            return new StorageBranchModel
            {
                Id = branchInfo.Id,
                Guid = branchInfo.GUID,
                Name = branchInfo.Name,
                ChangesetGuid = changesetGuid,
                Comment = branchInfo.Comment,
                Date = branchInfo.UtcTimeStamp,
                Owner = mSeidNameResolver.ResolveSeidName(
                    organization, branchInfo.Owner)
            };
        }

        /// <summary>
        /// Deletes a branch from the specified repository.
        /// </summary>
        /// <param name="organization">Name of the organization.</param>
        /// <param name="repInfo">Repository information.</param>
        /// <param name="brId">Branch identifier to delete.</param>
        /// <param name="user">User identifier (SEID).</param>
        /// <param name="methodCall">Plastic method call context.</param>
        public static void DeleteBranch(
            string organization,
            RepositoryInfo repInfo,
            long brId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // For deletion the read-only check runs before RunForOrganization is entered, whereas
            // for creation it runs inside the authenticated call.
            AbortWriteOperationIfNeeded.Check(
                organization,
                repInfo,
                methodCall);

            AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () =>
                {
                    // The delete option is fixed to IncludeChangesets, so callers of this method
                    // cannot choose another option.
                    GetBranchHandler().DeleteBranch(
                        Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization),
                        repInfo.Id,
                        brId,
                        DeleteBranchOptions.IncludeChangesets,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName);
                });
        }

        private static BranchInfo CreateBranch(
            string organization,
            uint orgId,
            RepositoryInfo repInfo,
            Guid brGuid,
            Guid changesetGuid,
            string comment,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticMethodCall methodCall)
        {
            // The branch name is the branch GUID's default string form, for example
            // "0f8fad5b-d9cb-469f-a165-70867728950e", so the name and GUID always match.
            BranchInfo branchInfo = new BranchInfo(brGuid.ToString());
            branchInfo.RepId = repInfo.Id;
            branchInfo.GUID = brGuid;
            branchInfo.ParentBranch = -1;
            // The changeset lookup runs before the read-only check. A missing changeset therefore
            // raises CHANGESET_DOESNTEXIST even when the repository is read-only.
            branchInfo.Changeset = GetChangesetIdFromGuid(
                orgId, repInfo.Id, changesetGuid, trId, user, clientMachine);
            branchInfo.Comment = comment;

            // The check comes after the BranchInfo is built but before the handler call, so
            // nothing is written when the repository is read-only.
            AbortWriteOperationIfNeeded.Check(
                organization,
                repInfo,
                methodCall);

            // The handler returns its own BranchInfo, which the public CreateBranch uses for Id,
            // Name, Comment, timestamp and Owner.
            return GetBranchHandler().CreateBranch(
                orgId, branchInfo, author, trId, user, clientMachine);
        }

        private static long GetChangesetIdFromGuid(
           uint orgId,
           RepId repId,
           Guid csetGuid,
           Guid trId,
           SEID user,
           string clientMachine)
        {
            // An empty GUID maps straight to changeset id 0 without any lookup. Any other GUID
            // must resolve to an existing changeset, or a CmException carrying that GUID is
            // thrown.
            if (csetGuid == Guid.Empty)
                return 0;
            ChangesetInfo changesetInfo = GetItemHandler().GetChangesetInfo(
    orgId,
           repId,
           csetGuid,
           trId,
           user,
           clientMachine);
            if (changesetInfo == null)
                throw new CmException(
                    "CHANGESET_DOESNTEXIST", new object[1]
                    {
                   csetGuid
                    });
            return changesetInfo.ChangesetId;
        }

        private static IServerBranchHandler GetBranchHandler()
        {
            // The handler is found by the service name "BranchHandler" on every call, not cached
            // in a field.
            return ServiceGarage.Get()
                .FindService<IServerBranchHandler>("BranchHandler");
        }

        private static IServerItemHandler GetItemHandler()
        {
            // This is looked up the same way as the branch handler, under "ItemHandler". It is
            // used only to map a changeset GUID to its id.
            return ServiceGarage.Get()
                .FindService<IServerItemHandler>("ItemHandler");
        }

        /// <summary>
        /// One resolver instance is shared by all calls on this static class. It is used only to
        /// turn the branch owner's SEID into a name.
        /// </summary>
        private static readonly SeidNameResolver mSeidNameResolver = new();
    }
}
