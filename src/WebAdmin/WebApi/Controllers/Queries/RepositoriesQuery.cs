/*
 * Answers the web admin API's repository queries for an organization: lookup, listing, id
 * resolution, name checks, create, rename, delete, hash algorithm, server info and cloning from a
 * remote server. Each operation turns the organization name into a numeric id and runs a server
 * handler call through AuthenticatedCall.RunForOrganization under the caller's SEID. Handlers are
 * fetched by service name from ServiceGarage on every use. BuildRepositoryModel turns a
 * RepositoryInfo into a RepositoryModel by querying the newest changeset and main branch, and
 * owner names come from the injected resolver. Cloning reads the remote repository and branch
 * under a swapped call context, creates a local repository, then starts a fetch into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;
using WebAdmin.WebApi.Models;
using PlasticMethodCall = PlasticPipe.Server.PlasticMethodCall;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Holds only the owner-name resolver as instance state; all server access goes through static
    /// helpers, so the static members can be used without an instance.
    /// </summary>
    public class RepositoriesQuery : IRepositoriesQuery
    {
        /// <summary>
        /// The resolver turns repository owner SEIDs into display names for the models built here.
        /// </summary>
        public RepositoriesQuery(ISeidNameResolver seidNameResolver)
        {
            mSeidNameResolver = seidNameResolver;
        }

        /// <summary>
        /// Returns null when the repository is not found or the lookup throws, because
        /// GetRepositoryInfoByName logs and swallows every exception. Owner resolution and model
        /// building sit outside that handling, so their failures propagate to the caller.
        /// </summary>
        public RepositoryModel GetRepositoryByName(
            string organization,
            string repoName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            RepositoryInfo repoInfo = GetRepositoryInfoByName(
                organization,
                repoName,
                seid,
                methodCall);
            if (repoInfo == null)
                return null;

            string ownerName = mSeidNameResolver.ResolveSeidName(organization, repoInfo.Owner);
            return BuildRepositoryModel(
                organization,
                repoInfo,
                ownerName,
                seid,
                methodCall);
        }

        /// <summary>
        /// Same flow as GetRepositoryByName, but the lookup is by GUID, with the same
        /// null-on-failure behaviour.
        /// </summary>
        public RepositoryModel GetRepositoryByGuid(
            string organization,
            Guid repoGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            RepositoryInfo repoInfo = GetRepositoryInfoByGuid(
                organization,
                repoGuid,
                seid,
                methodCall);
            if (repoInfo == null)
                return null;

            string ownerName = mSeidNameResolver.ResolveSeidName(organization, repoInfo.Owner);
            return BuildRepositoryModel(
                organization,
                repoInfo,
                ownerName,
                seid,
                methodCall);
        }

        /// <summary>
        /// The organization id and machine name are computed before the authenticated call and
        /// captured by the lambda.
        /// </summary>
        public RepositoryServerInfo GetRepositoryServerInfo(
            string organization,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetRepositoryHandler().GetRepositoryServerInfo(orgId, seid, clientMachine));
        }

        /// <summary>
        /// Lists under the caller's own SEID, so the result depends on what that user may see; only
        /// VCS repositories are read, and deleted ones are dropped.
        /// </summary>
        IEnumerable<RepositoryModel> IRepositoriesQuery.GetAllRepositoryModelForUser(
            string organization,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return GetRepositoryModels(organization, seid, methodCall, mSeidNameResolver);
        }

        /// <summary>
        /// Takes no SEID: the listing runs as the repository server owner returned by GetAdmin.
        /// Unlike the model listings, the repository type is the caller's choice and deleted
        /// entries are not filtered out.
        /// </summary>
        IList<RepositoryInfo> IRepositoriesQuery.GetAllRepositoryInfo(
            string organization,
            RepositoryType repType,
            PlasticMethodCall methodCall)
        {
            return GetRepositoryInfos(
                organization,  
                repType,  
                GetAdmin(organization, methodCall), 
                methodCall);
        }

        /// <summary>
        /// Same as the per-user listing, but runs as the repository server owner, so it is not
        /// limited by the caller's permissions.
        /// </summary>
        IEnumerable<RepositoryModel> IRepositoriesQuery.GetAllRepositoryModelForOrganization(
            string organization,
            PlasticMethodCall methodCall)
        {
            return GetRepositoryModels(organization, GetAdmin(organization, methodCall), methodCall, mSeidNameResolver);
        }

        /// <summary>
        /// Forwards string.Empty as the organization name to GetRepositoryId.
        /// </summary>
        RepId IRepositoriesQuery.GetId(string repoName, SEID seid, PlasticMethodCall methodCall)
        {
            return GetRepositoryId(string.Empty, repoName, seid, methodCall);
        }

        /// <summary>
        /// Yields RepId.Invalid when the repository is missing or the lookup throws; callers must
        /// check for it rather than catch.
        /// </summary>
        RepId IRepositoriesQuery.GetId(
            string organization,
            string repoName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return GetRepositoryId(organization, repoName, seid, methodCall);
        }

        void IRepositoriesQuery.Rename(
            string organization,
            RepId targetRepId,
            string newName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Validation runs first, so a bad name fails with ArgumentException before any
            // organization lookup or server call.
            ValidateRepositoryName(newName);
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetRepositoryHandler().RenameRepository(orgId, targetRepId, newName, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Performs no name or existence check here; any failure from the handler propagates.
        /// </summary>
        void IRepositoriesQuery.Delete(
            string organization,
            RepId targetRepId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetRepositoryHandler().DeleteRepository(orgId, targetRepId, seid, CmEnvironment.MachineName));
        }

        RepositoryModel IRepositoriesQuery.Create(
            string organization,
            string name,
            RepositoryType type,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The name is checked before anything reaches the server, as in Rename.
            ValidateRepositoryName(name);
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                // Creation, owner lookup and model building share one authenticated call. The same
                // SEID is passed for both SEID arguments of CreateRepository.
                RepositoryInfo repInfo = GetRepositoryHandler().CreateRepository(orgId, name, type, seid, seid, CmEnvironment.MachineName);
                string ownerName = mSeidNameResolver.ResolveSeidName(organization, repInfo.Owner);
                return BuildRepositoryModel(organization, repInfo, ownerName, seid, methodCall);
            });
        }

        /// <summary>
        /// Needs two handler calls: the name is resolved to a RepositoryInfo, then its id is used
        /// to ask for the hashing algorithm.
        /// </summary>
        public HashAlgorithmType GetHashAlgorithm(
            string organization,
            string repoName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () =>
                {
                    RepositoryInfo repInfo = GetRepositoryHandler().GetRepositoryInfo(orgId, repoName, seid, clientMachine);

                    return GetRepositoryHandler()
                        .GetRepositoryHashingAlgorithm(orgId, repInfo.Id, seid, clientMachine);
                });
        }

        /// <summary>
        /// Returns normally only when the name passes validation and no repository with it exists
        /// in the organization. Otherwise it throws ArgumentException for a bad name or CmException
        /// "REP_ALREADY_EXISTS" for a taken one.
        /// </summary>
        public void IsValid(
            string orgName,
            string repoName,
            PlasticMethodCall methodCall,
            SEID seid)
        {
            ValidateRepositoryName(repoName);

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                orgName);

            string clientMachine = CmEnvironment.MachineName;
            try
            {
                RepositoryInfo repositoryInfo = AuthenticatedCall.RunForOrganization(
                    orgName,
                    seid,
                    methodCall,
                    () => GetRepositoryHandler().GetRepositoryInfo(
                        orgId,
                        repoName,
                        seid,
                        clientMachine));

                // This throw is inside the try, so the catch below sees it too; its key is not
                // REP_NOT_FOUND, so it is rethrown.
                if (repositoryInfo != null)
                    throw new CmException("REP_ALREADY_EXISTS");
            }
            catch (CmException ex)
            {
                // A not-found error is the expected answer for a free name and is swallowed. Every
                // other CmException is rethrown, and non-CmException errors are never caught.
                if (ex.KeyMessage != "REP_NOT_FOUND")
                    throw;
            }
        }

        (RepositoryModel, Guid) IRepositoriesQuery.StartClone(
            string orgName,
            string repoName,
            string remoteServer,
            Guid? remoteRepoGuid,
            string remoteRepoName,
            Guid? remoteBranchGuid,
            string remoteBranchName,
            SEID remoteUser,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Wraps the private StartClone in the destination organization's authenticated call.
            // The remote lookups inside switch context themselves through RemoteCall.
            return AuthenticatedCall.RunForOrganization(
                orgName,
                seid,
                methodCall,
                () => StartClone(
                    orgName, 
                    repoName, 
                    remoteServer, 
                    remoteRepoGuid, 
                    remoteRepoName, 
                    remoteBranchGuid, 
                    remoteBranchName, 
                    remoteUser, 
                    seid, 
                    methodCall));
        }

        /// <summary>
        /// The clone GUID is the one returned by StartClone; the status is asked with a Server
        /// request source, under the destination user.
        /// </summary>
        public ReplicationStatus GetCloneStatus(
            string dstOrgName,
            Guid cloneGuid,
            SEID dstUser,
            PlasticMethodCall methodCall)
        {
            ReplicationStatus replicationStatus = AuthenticatedCall.RunForOrganization(
                dstOrgName,
                dstUser,
                methodCall,
                () =>
                {
                    // Unlike the other methods, the organization id is resolved inside the
                    // authenticated call.
                    uint orgId = Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(),
                        dstOrgName);

                    return GetReplicationHandler().GetStatus(
                        orgId,
                        ReplicationStatus.RequestSource.Server,
                        cloneGuid,
                        dstUser,
                        CmEnvironment.MachineName);
                });

            return replicationStatus;
        }

        (RepositoryModel, Guid) StartClone(
            string orgName,
            string repoName,
            string remoteServer,
            Guid? remoteRepoGuid,
            string remoteRepoName,
            Guid? remoteBranchGuid,
            string remoteBranchName,
            SEID remoteUser,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Handlers for the remote server are obtained separately from the local ones fetched
            // from ServiceGarage.
            IRepositoryHandler remoteRepositoryHelper = GetTargetHandler.GetRepositoryHandler(
                remoteServer);

            // A repository GUID takes precedence over a name. With neither given, the lambda
            // yields null and the REP_NOT_FOUND below is thrown before anything is created
            // locally.
            RepositoryInfo remoteRepoInfo = RemoteCall.Run(
                remoteServer,
                remoteUser,
                () =>
                {
                    if (remoteRepoGuid.HasValue)
                        return remoteRepositoryHelper.GetRepositoryInfo(remoteRepoGuid.Value);

                    if (remoteRepoName != null)
                        return remoteRepositoryHelper.GetRepositoryInfo(remoteRepoName);

                    return null;
                });

            if (remoteRepoInfo == null)
            {
                throw new CmException("REP_NOT_FOUND");
            }

            // Tags the remote RepositoryInfo with the server it came from before it is passed to
            // StartFetch.
            remoteRepoInfo.SetExplicitResolvedServer(remoteServer);

            IBranchHandler remoteBranchHandler = GetTargetHandler.GetBranchHandler(remoteServer);

            // Branch precedence is the reverse of the repository lookup: a name wins over a GUID,
            // and with neither the main branch is used. For example, name "x" plus a GUID selects
            // the branch named "x".
            BranchInfo remoteBranchInfo = RemoteCall.Run(
                remoteServer,
                remoteUser,
                () =>
                {
                    if (remoteBranchName != null)
                        return remoteBranchHandler.GetBranchInfoByName(remoteRepoInfo.Id, remoteBranchName);

                    if (remoteBranchGuid.HasValue)
                        return remoteBranchHandler.GetBranchInfo(remoteRepoInfo.Id, remoteBranchGuid.Value);

                    return remoteBranchHandler.GetMainBranch(remoteRepoInfo.Id);
                });

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            // The destination repository is created before the fetch because StartFetch needs its
            // id. When repoName is null, it is named after the remote repository.
            RepositoryInfo repoInfo = GetRepositoryHandler().CreateRepository(orgId, repoName ?? remoteRepoInfo.Name, RepositoryType.VCS, seid, seid, CmEnvironment.MachineName);

            Guid cloneGuid;

            try
            {
                // Remote credentials are passed first and local ones later. Owners are copied
                // using the copy translation mode with an empty translation table, and the fetch
                // runs under the implicit transaction.
                cloneGuid = GetReplicationHandler().StartFetch(
                    orgId,
                    remoteRepoInfo,
                    remoteBranchInfo,
                    repoInfo.Id,
                    new Credentials(remoteUser, ServerConf.Get().GetSEIDWorkingMode()),
                    FetchOptions.AutoCompleteTransaction,
                    Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode.estmCopy,
                    new SEIDTranslationTable(),
                    Constants.IMPLICIT_TRANSACTION,
                    new Credentials(seid, ServerConf.Get().GetSEIDWorkingMode()),
                    CmEnvironment.MachineName,
                    0);
            }
            catch
            {
                // Removes the just-created destination repository so a failed start does not leave
                // it behind, then rethrows the original error. If this delete itself throws, that
                // exception replaces the original.
                GetRepositoryHandler()
                    .DeleteRepository(orgId, repoInfo.Id, seid, CmEnvironment.MachineName);
                throw;
            }

            // The model describes the new local repository, built right after the fetch was
            // started.
            string ownerName = mSeidNameResolver.ResolveSeidName(orgName, repoInfo.Owner);
            RepositoryModel repoModel = BuildRepositoryModel(
                orgName,
                repoInfo,
                ownerName,
                seid,
                methodCall);
            return (repoModel, cloneGuid);
        }

        /// <summary>
        /// Returns null on any exception, logging the message at error level and the stack trace at
        /// debug level; callers cannot tell not-found from failure.
        /// </summary>
        internal static RepositoryInfo GetRepositoryInfoByName(
            string organization,
            string repoName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = CmEnvironment.MachineName;

            try
            {
                RepositoryInfo repoInfo = AuthenticatedCall.RunForOrganization(
                    organization,
                    seid,
                    methodCall,
                    () => GetRepositoryHandler().GetRepositoryInfo(orgId, repoName, seid, clientMachine));

                return repoInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to retrieve repository with name '{0}' with seid '{1}': {2}",
                    repoName, seid, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// GUID counterpart of GetRepositoryInfoByName, with the same log-and-return-null handling.
        /// </summary>
        internal static RepositoryInfo GetRepositoryInfoByGuid(
            string organization,
            Guid guid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = CmEnvironment.MachineName;

            try
            {
                RepositoryInfo repoInfo = AuthenticatedCall.RunForOrganization(
                    organization,
                    seid,
                    methodCall,
                    () => GetRepositoryHandler().GetRepositoryInfo(orgId, guid, seid, clientMachine));

                return repoInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to retrieve repository with GUID '{0}' with seid '{1}': {2}",
                    guid, seid, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Reads the repository server owner through the data query layer, authenticating with
        /// SEIDConsts.EVERYBODY_SEID. The SEID returned here is the identity used by the
        /// organization-wide listings.
        /// </summary>
        private static SEID GetAdmin(string organization, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            return AuthenticatedCall.RunForOrganization(organization,
                SEIDConsts.EVERYBODY_SEID,
                methodCall,
                () => Codice.CM.Data.DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner(orgId));
        }

        /// <summary>
        /// Returns the raw array, including deleted repositories; filtering is left to callers.
        /// </summary>
        private static RepositoryInfo[] GetRepositoryInfos(
            string organization,
            RepositoryType repType,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetRepositoryHandler().GetRepositoryList(orgId, repType, seid, clientMachine));
        }

        /// <summary>
        /// Owner names are resolved in one batch for every listed repository, deleted ones
        /// included, before filtering. The Where and Select are deferred, so the two server calls
        /// per repository in BuildRepositoryModel run only as the caller enumerates, and again on
        /// each enumeration. If the resolver leaves an owner out of the dictionary, the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        private static IEnumerable<RepositoryModel> GetRepositoryModels(string organization, SEID seid, PlasticMethodCall methodCall, ISeidNameResolver seidNameResolver)
        {
            RepositoryInfo[] repos = GetRepositoryInfos(organization, RepositoryType.VCS, seid, methodCall);

            Dictionary<SEID, string> owners = seidNameResolver.ResolveSeidNames(organization, repos.Select(repo => repo.Owner));

            return repos
                .Where(repo => !RepositoryInfo.IsDeleted(repo))
                .Select(repo => BuildRepositoryModel(
                    organization,
                    repo,
                    owners[repo.Owner],
                    seid,
                    methodCall));
        }

        /// <summary>
        /// Makes two authenticated calls per repository, for the newest changeset and the main
        /// branch, and reads the last tree-security change time. LastActivity comes from the
        /// changeset, and MainBranch and MainBranchId from the branch held in month.
        /// </summary>
        private static RepositoryModel BuildRepositoryModel(
            string organization,
            RepositoryInfo repositoryInfo,
            string ownerName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            // Both queries read under the implicit transaction rather than an explicit one.
            var trId = Constants.IMPLICIT_TRANSACTION;

            string clientMachine = CmEnvironment.MachineName;
            var changeSet = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetItemHandler().GetNewestChangesetForRepository(
                    orgId,
                    repositoryInfo.Id,
                    trId,
                    seid,
                    clientMachine));

            var month = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetBranchHandler().GetMainBranch(
                    orgId,
                    repositoryInfo.Id,
                    trId,
                    seid,
                    clientMachine));

            // The stored value is treated as DateTime ticks. The DateTime built from it has
            // unspecified kind, which ToLocalTime treats as UTC when converting.
            long lastTreesSecurityModifiedTime = SecurityManager.LastTreesSecurityModifiedTime.Get(
                orgId,
                repositoryInfo.Id);
            return new RepositoryModel
            {
                Id = repositoryInfo.Id.ToString(),
                Guid = repositoryInfo.GUID,
                LastActivity = changeSet.LocalTimeStamp,
                RepId = repositoryInfo.Id,
                Name = repositoryInfo.Name,
                Owner = ownerName,
                MainBranch = month.Name,
                MainBranchId = month.BranchId,
                Type = repositoryInfo.Type.ToString(),
                LastPermissionModifiedTime = new DateTime(lastTreesSecurityModifiedTime).ToLocalTime()
            };
        }

        /// <summary>
        /// Gives RepId.Invalid both when the handler returns null and when it throws, logging the
        /// exception in the latter case.
        /// </summary>
        private static RepId GetRepositoryId(
            string organization,
            string repoName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = CmEnvironment.MachineName;

            try
            {
                RepositoryInfo repositoryInfo = AuthenticatedCall.RunForOrganization(
                    organization,
                    seid,
                    methodCall,
                    () => GetRepositoryHandler().GetRepositoryInfo(orgId, repoName, seid, clientMachine));

                return repositoryInfo != null ? repositoryInfo.Id : RepId.Invalid;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to retrieve ID for repository '{0}' with seid '{1}': {2}",
                    repoName, seid, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return RepId.Invalid;
            }
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only names first; "   " fails there. Any character
        /// from InvalidChars.ForRepositoryNames fails the second check, whose message lists them
        /// comma-separated.
        /// </summary>
        private static void ValidateRepositoryName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Name cannot be empty.");

            if (name.IndexOfAny(InvalidChars.ForRepositoryNames) != -1)
                throw new ArgumentException(
                    $"Name cannot contain any of the following characters: {string.Join(',', InvalidChars.ForRepositoryNames)}");
        }

        /// <summary>
        /// Each accessor looks the service up by name on every call rather than caching it. The
        /// cast throws InvalidCastException if the registered service has another type.
        /// </summary>
        private static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }

        private static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }

        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        private static IServerReplicationHandler GetReplicationHandler()
        {
            return (IServerReplicationHandler)ServiceGarage.Get().FindExternalService(
                "ReplicationHandler");
        }

        /// <summary>
        /// Runs code against another server by swapping the current CmCallContext for one built
        /// from the server's organization and the given user.
        /// </summary>
        private static class RemoteCall
        {
            public static T Run<T>(
                string server,
                SEID user,
                Func<T> action)
            {
                // The remote organization is parsed from the server string, and the credentials
                // use this server's configured SEID working mode.
                string remoteOrg = ServerOrganizationParser.GetOrganizationFromServer(server);
                Credentials credentials = new Credentials(
                    user,
                    ServerConf.Get().GetSEIDWorkingMode());
                // The current context is saved so the finally block can restore it even when the
                // action throws. Code that runs after Run, such as the local CreateRepository in
                // StartClone, then sees the context that was active before.
                CmCallContext current = CmCallContext.Current.Get();

                try
                {
                    CmCallContext.Current.SetNewCallContext(remoteOrg, credentials);

                    return action();
                }
                finally
                {
                    CmCallContext.Current.Set(current);
                }
            }
        }

        /// <summary>
        /// Set once in the constructor and used wherever an owner SEID needs a display name.
        /// </summary>
        private readonly ISeidNameResolver mSeidNameResolver;

        /// <summary>
        /// Shared by the static lookup helpers to report swallowed failures under the "webui"
        /// logger.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
