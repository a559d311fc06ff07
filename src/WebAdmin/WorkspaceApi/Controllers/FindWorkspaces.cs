/*
 * Serves the workspace listing and the single-workspace lookup for an organization, running each
 * inside AuthenticatedCall.RunForOrganization. The listing asks the cloud workspace handler for a
 * page of workspaces. The single lookup gathers the caller's share, the repository, all shares and
 * the UVCS connections itself. Both paths end in BuildWorkspaceResponse. For every UVCS
 * connection, the target repository, its project guid and a spec string are resolved against the
 * target server. Repository and project lookups are cached per request in two dictionaries keyed
 * by server plus id or name, so a target shared by several workspaces in one page is fetched once,
 * and a failed lookup is not retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

using AuthenticatedCall = WebAdmin.WebApi.Controllers.Queries.AuthenticatedCall;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class FindWorkspaces
    {
        /// <summary>
        /// Lists the caller's workspaces as one page. The real work is in GetUserWorkspaces, which
        /// runs only after the organization call is authenticated.
        /// </summary>
        public static WorkspacesResponse ForUser(
            string organization,
            SEID user,
            int? offset,
            int? limit,
            FindWorkspacesIncludeType? include,
            PlasticMethodCall methodCall
        )
        {
            return AuthenticatedCall.RunForOrganization<WorkspacesResponse>(
                organization, user, methodCall,
                () => GetUserWorkspaces(organization, offset, limit, include, user),
                false);
        }

        /// <summary>
        /// Returns one workspace by its repository id. The result is null when the caller has no
        /// share on it or its repository cannot be found (see GetWorkspace).
        /// </summary>
        public static WorkspaceResponse ForUserAndWorkspaceRepId(
            string organization,
            SEID user,
            RepId wkRepId,
            PlasticMethodCall methodCall
        )
        {
            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => GetWorkspace(organization, wkRepId, user),
                false);
        }

        /// <summary>
        /// Only FindWorkspacesIncludeType.All lists every workspace; a null include or any other
        /// value lists only those shared with the caller. A missing offset becomes 0 and a missing
        /// limit becomes int.MaxValue for the query, but the response echoes the raw, possibly
        /// null, values. For example, offset null and limit 20 query from 0 with 20 and report
        /// Offset null, Limit 20. Count is the handler's Total, not the page size.
        /// </summary>
        static WorkspacesResponse GetUserWorkspaces(
            string organization,
            int? offset,
            int? limit,
            FindWorkspacesIncludeType? include,
            SEID user
        )
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            CloudWorkspaceList workspaces = GetCloudWorkspaceHandler().ListWorkspaces(
                orgId,
                include.HasValue && include.Value == FindWorkspacesIncludeType.All ?
                    ListCloudWorkspacesOptions.None :
                    ListCloudWorkspacesOptions.OnlySharedWithMe,
                offset.HasValue ? offset.Value : 0,
                limit.HasValue ? limit.Value : int.MaxValue,
                user, CmEnvironment.MachineName);

            WorkspacesResponse result = new WorkspacesResponse()
            {
                Count = workspaces.Total,
                Offset = offset,
                Limit = limit,
                Workspaces = new List<WorkspaceResponse>(workspaces.Workspaces.Count)
            };

            // An empty page skips building the project map and the target caches below.
            if (workspaces.Workspaces.Count == 0)
                return result;

            ISeidNameResolver seidResolver = new SeidNameResolver();
            IDataQuery dataQuery = DataQueryFactory.Get();

            // Holds every project repository of the organization, keyed by exact (case-sensitive)
            // name, so module workspaces can find their root project without a query each.
            // ToDictionary throws if two projects in the list share a name.
            Dictionary<string, Guid> projectGuidByName = RepositoryQueryFactory.Get()
                .GetAllRepositories(orgId, RepositoryType.Project)
                .ToDictionary(project => project.Name, project => project.GUID);

            // Both caches are shared by every workspace in this page, so each UVCS target server
            // and repository or project is resolved at most once per request.
            Dictionary<ServerRepIdKey, RepositoryInfo> targetRepInfoById =
                new Dictionary<ServerRepIdKey, RepositoryInfo>(
                    workspaces.Workspaces.Count, ServerRepIdKeyComparer.Default);
            Dictionary<ServerProjectNameKey, Guid> targetProjectGuidByName =
                new Dictionary<ServerProjectNameKey, Guid>(
                    workspaces.Workspaces.Count, ServerProjectNameKeyComparer.Default);

            foreach (CloudWorkspaceInfo wkInfo in workspaces.Workspaces)
            {
                result.Workspaces.Add(BuildWorkspaceResponse(
                    organization,
                    orgId,
                    GetWorkspaceProjectGuid(wkInfo.WorkspaceRepository.Name, projectGuidByName),
                    wkInfo.WorkspaceRepository,
                    wkInfo.Shares,
                    wkInfo.UvcsConnections,
                    user,
                    dataQuery,
                    seidResolver,
                    targetRepInfoById,
                    targetProjectGuidByName));
            }

            return result;
        }

        static Guid? GetWorkspaceProjectGuid(
            string wkorkspaceName,
            Dictionary<string, Guid> projectGuidByName
        )
        {
            // Only module repositories belong to a project. Any other workspace gets no project
            // guid.
            if (!Module.IsModule(wkorkspaceName))
                return null;

            string rootRepositoryName = Module.GetRootRepositoryName(wkorkspaceName);

            // A root name that is not among the organization's project repositories also yields
            // null.
            if (!projectGuidByName.TryGetValue(rootRepositoryName, out Guid projectGuid))
                return null;

            return projectGuid;
        }

        /// <summary>
        /// Single-workspace version of the listing. Each failed step returns null, and the
        /// controller's caller sees that as "not found".
        /// </summary>
        static WorkspaceResponse GetWorkspace(
            string organization,
            RepId wkRepId,
            SEID user
        )
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            WorkspaceShareInfo wkShareInfo = GetCloudWorkspaceHandler().GetWorkspaceShareForCallingUser(
                orgId, wkRepId, user, CmEnvironment.MachineName);

            // No share for the calling user means the caller may not see this workspace.
            if (wkShareInfo == null)
                return null;

            RepositoryInfo wkRepInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(
                orgId, wkShareInfo.RepositoryId);

            if (wkRepInfo == null)
                return null;

            // Unlike the listing, which only matches Project-type repositories from a prebuilt
            // map, this asks for the root repository by name directly and takes its GUID without
            // checking its type.
            Guid? projectGuid = Module.IsModule(wkRepInfo.Name) ?
                RepositoryQueryFactory.Get().GetRepositoryInfoByName(
                    orgId, Module.GetRootRepositoryName(wkRepInfo.Name)).GUID :
                null;

            IWorkspaceQuery wsQuery = WorkspaceQueryFactory.Get();

            // Fetches the shares of every user on this repository, so the response lists them all,
            // not only the caller's.
            List<WorkspaceShareInfo> shares = wsQuery.GetWorkspaceSharesForRepIds(
                orgId, new HashSet<RepId>() { wkRepInfo.Id });

            List<UvcsConnectionInfo> uvcsConnections = wsQuery.GetUvcsConnections(
                orgId, wkRepInfo.Id);

            // Each call gets fresh caches of capacity 1, since only one workspace is built and
            // nothing is reused across requests.
            return BuildWorkspaceResponse(
                organization,
                orgId,
                projectGuid,
                wkRepInfo,
                shares,
                uvcsConnections,
                user,
                DataQueryFactory.Get(),
                new SeidNameResolver(),
                new Dictionary<ServerRepIdKey, RepositoryInfo>(1, ServerRepIdKeyComparer.Default),
                new Dictionary<ServerProjectNameKey, Guid>(1, ServerProjectNameKeyComparer.Default));
        }

        /// <summary>
        /// Builds the response for one workspace repository. WorkspaceName is the name of the share
        /// whose user equals the caller, or null when the caller has no share, which can happen
        /// when the listing includes all workspaces. Owner and share users are turned into names by
        /// the resolver. The two caches are read and filled by the UVCS connection builder.
        /// </summary>
        static WorkspaceResponse BuildWorkspaceResponse(
            string organization,
            uint orgId,
            Guid? projectGuid,
            RepositoryInfo wkRepInfo,
            List<WorkspaceShareInfo> shares,
            List<UvcsConnectionInfo> uvcsConnections,
            SEID user,
            IDataQuery dataQuery,
            ISeidNameResolver seidNameResolver,
            Dictionary<ServerRepIdKey, RepositoryInfo> targetRepInfoById,
            Dictionary<ServerProjectNameKey, Guid> targetProjectGuidByName
        )
        {
            // A deleted repository skips the changeset query. It and a repository with no
            // changeset both report DateTime.MinValue as the last changeset date.
            ChangesetInfo wkRepNewestChangeset = RepositoryInfo.IsDeleted(wkRepInfo) ?
                null : dataQuery.GetNewestChangesetForRepository(orgId, wkRepInfo.Id);

            return new WorkspaceResponse()
            {
                ProjectGuid = projectGuid,
                WorkspaceName = shares.Find(s => s.User.Equals(user))?.Name,
                RepositoryGuid = wkRepInfo.GUID,
                RepositoryId = wkRepInfo.Id.ToString(),
                RepositoryName = wkRepInfo.Name,
                RepositoryLastChangesetUtcDate = wkRepNewestChangeset == null ?
                    DateTime.MinValue : wkRepNewestChangeset.UtcTimeStamp,
                RepositoryOwner = seidNameResolver.ResolveSeidName(organization, wkRepInfo.Owner),
                Shares = shares
                    .Select(share => BuildWorkpaceResponseShare(organization, share, seidNameResolver))
                    .ToList(),
                UvcsConnections = uvcsConnections
                    .Select(uvcs => BuildWorkpaceReponseUvcsConnection(
                        wkRepInfo.GUID,
                        uvcs,
                        targetRepInfoById,
                        targetProjectGuidByName
                    ))
                    .ToList()
            };
        }

        /// <summary>
        /// Maps one share to its name plus the resolved name of its user.
        /// </summary>
        static WorkspaceResponse.Share BuildWorkpaceResponseShare(
            string organization,
            WorkspaceShareInfo share,
            ISeidNameResolver seidNameResolver
        )
        {
            return new WorkspaceResponse.Share()
            {
                Name = share.Name,
                User = seidNameResolver.ResolveSeidName(organization, share.User)
            };
        }

        /// <summary>
        /// Builds one UVCS connection entry in stages. The basic fields come straight from the
        /// stored connection. The target repository is then resolved; if that fails, the entry gets
        /// placeholder name and spec and returns early, leaving RepositoryGuid and ProjectGuid
        /// unset. Otherwise the project guid is set only when one is found, and the spec is
        /// resolved on its own, falling back to "&lt;unsolved&gt;".
        /// </summary>
        static WorkspaceResponse.UvcsConnection BuildWorkpaceReponseUvcsConnection(
            Guid workspaceGuid,
            UvcsConnectionInfo uvcsConnection,
            Dictionary<ServerRepIdKey, RepositoryInfo> targetRepInfoById,
            Dictionary<ServerProjectNameKey, Guid> targetProjectGuidByName
        )
        {
            WorkspaceResponse.UvcsConnection result = new WorkspaceResponse.UvcsConnection();

            result.Id = uvcsConnection.Id;
            result.Name = uvcsConnection.Name;
            result.Path = uvcsConnection.Path;
            // Any workspace type other than Standard is reported as partial.
            result.IsPartial = uvcsConnection.WorkspaceType != UvcsConnectionWorkspaceType.Standard;

            result.Target = new WorkspaceResponse.UvcsConnection.ConnectionTarget();
            result.Target.Server = uvcsConnection.TargetServer;
            result.Target.RepositoryId = uvcsConnection.TargetRepId.ToString();
            // This throws NotSupportedException for an unknown target type, and that escapes the
            // builder and fails the whole response, unlike the lookup failures below.
            result.Target.Type = ConvertUvsConnectionType(uvcsConnection);

            result.Target.Id = uvcsConnection.TargetId;

            if (!TryGetTargetRepositoryInfo(
                    workspaceGuid,
                    uvcsConnection.TargetServer,
                    uvcsConnection.TargetRepId,
                    targetRepInfoById,
                    out RepositoryInfo uvcsRepInfo))
            {
                // The placeholder keeps the unresolved target id visible, built from the RepId's
                // string form.
                result.Target.RepositoryName = $"<unsolved_{uvcsConnection.TargetRepId}>";
                result.Target.Spec = "<unsolved>";
                return result;
            }

            result.Target.RepositoryName = uvcsRepInfo.Name;
            result.Target.RepositoryGuid = uvcsRepInfo.GUID;

            if (TryGetTargetRepositoryProjectGuid(
                    workspaceGuid,
                    uvcsConnection.TargetServer,
                    uvcsRepInfo.Name,
                    targetProjectGuidByName,
                    out Guid uvcsProjectGuid))
            {
                result.Target.ProjectGuid = uvcsProjectGuid;
            }

            if (!TryGetTargetSpec(
                    uvcsConnection.TargetServer,
                    uvcsConnection.TargetRepId,
                    uvcsConnection.TargetId,
                    uvcsConnection.TargetType,
                    out result.Target.Spec))
            {
                result.Target.Spec = "<unsolved>";
            }

            return result;
        }

        /// <summary>
        /// Looks up a UVCS target repository, using the cache first. A cached null marks an earlier
        /// failure, so a hit returns false without retrying. A REP_NOT_FOUND error is logged at
        /// info level. Any other exception is logged as a warning with both the current and the
        /// exception stack trace. Both failure cases store null in the cache, so later connections
        /// to the same target fail fast.
        /// </summary>
        static bool TryGetTargetRepositoryInfo(
            Guid workspaceGuid,
            string uvcsServer,
            RepId uvcsRepId,
            Dictionary<ServerRepIdKey, RepositoryInfo> targetRepInfoById,
            out RepositoryInfo uvcsRepInfo
        )
        {
            ServerRepIdKey uvcsKey = new ServerRepIdKey(uvcsServer, uvcsRepId);

            if (targetRepInfoById.TryGetValue(uvcsKey, out uvcsRepInfo))
                return uvcsRepInfo != null;

            try
            {
                uvcsRepInfo = GetTargetHandler.GetRepositoryHandler(uvcsServer).GetRepositoryInfo(uvcsRepId);
                targetRepInfoById[uvcsKey] = uvcsRepInfo;
                return true;
            }
            catch (CmException ex) when (ex.KeyMessage == "REP_NOT_FOUND")
            {
                mLog.InfoFormat(
                    "UVCS connection repository {0}@{1} from workspace {2} not found.",
                    uvcsRepId, uvcsServer, workspaceGuid);

                uvcsRepInfo = null;
                targetRepInfoById[uvcsKey] = null;
                return false;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "UVCS connection repository {0}@{1} from workspace {2} cannot be resolved: {3}{4}{5}",
                    uvcsRepId, uvcsServer, workspaceGuid, ex.Message, Environment.StackTrace, ex.StackTrace);

                uvcsRepInfo = null;
                targetRepInfoById[uvcsKey] = null;
                return false;
            }
        }

        /// <summary>
        /// Finds the project guid for a module target repository. Non-module names get Guid.Empty
        /// and false without touching the cache. Guid.Empty is stored in the cache to mean "no
        /// project". It is used both when the root repository exists but is not of Project type and
        /// when the lookup throws. So a cached Empty returns false without a new query.
        /// </summary>
        static bool TryGetTargetRepositoryProjectGuid(
            Guid workspaceGuid,
            string uvcsServer,
            string uvcsRepName,
            Dictionary<ServerProjectNameKey, Guid> targetProjectGuidByName,
            out Guid uvcsProjectGuid
        )
        {
            if (!Module.IsModule(uvcsRepName))
            {
                uvcsProjectGuid = Guid.Empty;
                return false;
            }

            string uvcsProjectName = Module.GetRootRepositoryName(uvcsRepName);

            ServerProjectNameKey uvcsProjectKey = new ServerProjectNameKey(
                uvcsServer, uvcsProjectName);

            if (targetProjectGuidByName.TryGetValue(uvcsProjectKey, out uvcsProjectGuid))
                return uvcsProjectGuid != Guid.Empty;

            try
            {
                RepositoryInfo uvcsProjectRepInfo =
                    GetTargetHandler.GetRepositoryHandler(uvcsServer).GetRepositoryInfo(uvcsProjectName);

                // A root repository that exists but is not a Project counts as having no project.
                uvcsProjectGuid = uvcsProjectRepInfo.Type == RepositoryType.Project ?
                    uvcsProjectRepInfo.GUID : Guid.Empty;

                targetProjectGuidByName[uvcsProjectKey] = uvcsProjectGuid;

                return uvcsProjectGuid != Guid.Empty;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "UVCS connection project {0}@{1} from workspace {2} cannot be resolved: {3}{4}{5}",
                    uvcsProjectName, uvcsServer, workspaceGuid, ex.Message, Environment.StackTrace, ex.StackTrace);

                targetProjectGuidByName[uvcsProjectKey] = Guid.Empty;
                uvcsProjectGuid = Guid.Empty;
                return false;
            }
        }

        /// <summary>
        /// Maps the four stored target types one-to-one to the response enum. Any other value
        /// throws instead of producing a default.
        /// </summary>
        static WorkspaceResponse.UvcsConnection.ConnectionTarget.TargetType ConvertUvsConnectionType(
            UvcsConnectionInfo uvcsConnection
        )
        {
            switch (uvcsConnection.TargetType)
            {
                case UvcsConnectionTargetType.Branch:
                    return WorkspaceResponse.UvcsConnection.ConnectionTarget.TargetType.Branch;
                case UvcsConnectionTargetType.Changeset:
                    return WorkspaceResponse.UvcsConnection.ConnectionTarget.TargetType.Changeset;
                case UvcsConnectionTargetType.Label:
                    return WorkspaceResponse.UvcsConnection.ConnectionTarget.TargetType.Label;
                case UvcsConnectionTargetType.Shelve:
                    return WorkspaceResponse.UvcsConnection.ConnectionTarget.TargetType.Shelve;
                default:
                    throw new NotSupportedException($"Not supported UVCS connection target type {uvcsConnection.TargetType}");
            }
        }

        /// <summary>
        /// Builds a textual spec for the target. Branch and label specs need a name lookup on the
        /// target server, for example "br:" plus the branch name. Changeset and shelve specs come
        /// straight from the id: id 42 gives "cs:42" or "sh:42". An unknown type, or any exception
        /// during a lookup, yields a null spec and false. Only the exception case is logged.
        /// </summary>
        static bool TryGetTargetSpec(
            string server,
            RepId repId,
            int id,
            UvcsConnectionTargetType type,
            out string spec
        )
        {
            try
            {
                switch (type)
                {
                    case UvcsConnectionTargetType.Branch:
                        string branchName = GetTargetHandler.GetBranchHandler(server)
                            .GetBranchInfo(repId, id)
                            .Name;

                        spec = "br:" + branchName;
                        return true;

                    case UvcsConnectionTargetType.Changeset:
                        spec = $"cs:{id}";
                        return true;

                    case UvcsConnectionTargetType.Label:
                        string markerName = GetTargetHandler.GetMarkerHandler(server)
                            .GetMarkerInfo(repId, id)
                            .Name;

                        spec = "lb:" + markerName;
                        return true;

                    case UvcsConnectionTargetType.Shelve:
                        spec = $"sh:{id}";
                        return true;

                    default:
                        spec = null;
                        return false;
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "UVCS connection target {0} {1}@{2}@{3} cannot be resolved: {4}{5}{6}",
                    type, id, repId, server, ex.Message, Environment.StackTrace, ex.StackTrace);

                spec = null;
                return false;
            }
        }

        /// <summary>
        /// Looks up the cloud workspace service registered under this name and casts it to the
        /// handler interface used by both paths.
        /// </summary>
        static IServerCloudWorkspaceHandler GetCloudWorkspaceHandler()
        {
            return (IServerCloudWorkspaceHandler) ServiceGarage.Get().FindExternalService(
                "CloudWorkspaceHandler");
        }

        static readonly ILog mLog = LogManager.GetLogger("web");

        /// <summary>
        /// Cache key for target repositories: the server name plus the repository id on that
        /// server. Equality comes from ServerRepIdKeyComparer, not the struct's default.
        /// </summary>
        readonly struct ServerRepIdKey
        {
            internal ServerRepIdKey(string server, RepId repId)
            {
                Server = server;
                RepId = repId;
            }

            internal readonly string Server;
            internal readonly RepId RepId;
        }

        /// <summary>
        /// Cache key for target projects: the server name plus the root project name.
        /// </summary>
        readonly struct ServerProjectNameKey
        {
            internal ServerProjectNameKey(string server, string projectName)
            {
                Server = server;
                ProjectName = projectName;
            }

            internal readonly string Server;
            internal readonly string ProjectName;
        }

        /// <summary>
        /// Matches keys when RepIds are equal and server names are equal ignoring case, so
        /// ("Cloud", r) and ("cloud", r) are one key. The hash uses only the RepId, so keys that
        /// differ only in server case still land in the same bucket, as Equals requires.
        /// </summary>
        class ServerRepIdKeyComparer : IEqualityComparer<ServerRepIdKey>
        {
            internal static readonly ServerRepIdKeyComparer Default = new ServerRepIdKeyComparer();

            bool IEqualityComparer<ServerRepIdKey>.Equals(ServerRepIdKey x, ServerRepIdKey y)
            {
                if (!x.RepId.Equals(y.RepId))
                    return false;

                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase);
            }

            int IEqualityComparer<ServerRepIdKey>.GetHashCode(ServerRepIdKey obj)
            {
                return obj.RepId.GetHashCode();
            }
        }

        /// <summary>
        /// Project names compare ordinally and case-sensitively, and servers ignoring case. The
        /// hash comes only from the project name, which stays consistent with that equality.
        /// </summary>
        class ServerProjectNameKeyComparer : IEqualityComparer<ServerProjectNameKey>
        {
            internal static readonly ServerProjectNameKeyComparer Default = new ServerProjectNameKeyComparer();

            bool IEqualityComparer<ServerProjectNameKey>.Equals(ServerProjectNameKey x, ServerProjectNameKey y)
            {
                if (!x.ProjectName.Equals(y.ProjectName, StringComparison.Ordinal))
                    return false;

                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase);
            }

            int IEqualityComparer<ServerProjectNameKey>.GetHashCode(ServerProjectNameKey obj)
            {
                return obj.ProjectName.GetHashCode();
            }
        }
    }
}
