/*
 * Registers the cloud API's endpoints on an IEndpointRouteBuilder. Build chains one private
 * extension method per feature area. Each of those methods chains MapCloudApiRoute calls, passing
 * a route name, a URL template, a controller and an action, and returns whatever the last call
 * returns so the next group can continue the chain. No state is kept between calls; everything is
 * added to the builder passed in. Several templates are shared by more than one action, so the
 * template alone does not say which action a request reaches.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class CloudApiRoutes
    {
        /// <summary>
        /// Entry point for the whole table. Every Add* method returns the result of
        /// MapCloudApiRoute, which lets the groups form one chained expression. Adding a new
        /// feature area means writing another Add* method and inserting it into this chain.
        /// </summary>
        internal static void Build(IEndpointRouteBuilder routes)
        {
            routes
                .AddRepositoriesRoutes()
                .AddOrganizationRoutes()
                .AddUsageRoutes()
                .AddUserRoutes()
                .AddGroupRoutes()
                .AddOrganizationMovingRoutes()
                .AddLockRulesRoutes()
                .AddMergeRulesRoutes()
                .AddTriggersRoutes()
                .AddNetworkAllowListRoutes()
                .AddUnityProjectsRoutes()
                .AddAuthProviderRoutes()
                .AddPurgeRoutes();
        }

        /// <summary>
        /// Only one repository route is mapped: the organization's repositories, read through
        /// Repositories.GetAll with {organization} taken from the path.
        /// </summary>
        static IEndpointRouteBuilder AddRepositoriesRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "getAllOrganizationRepos",
                    "organizations/{organization}/repos", "Repositories", "GetAll");
        }

        /// <summary>
        /// Edit, GetOrganization and Erase all share the template organizations/{organization},
        /// while CreateOrganization sits on the bare organizations path. A request such as
        /// organizations/org1 therefore fits three entries by template, and changing one of these
        /// templates changes which of them that URL can reach.
        /// </summary>
        static IEndpointRouteBuilder AddOrganizationRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "createOrganization",
                    "organizations", "CloudOrganization", "CreateOrganization")
                .MapCloudApiRoute(
                    "editOrganization",
                    "organizations/{organization}", "CloudOrganization", "Edit")
                .MapCloudApiRoute(
                    "getOrganization",
                    "organizations/{organization}", "CloudOrganization", "GetOrganization")
                .MapCloudApiRoute(
                    "eraseOrganization",
                    "organizations/{organization}", "CloudOrganization", "Erase");
        }

        /// <summary>
        /// Some literal paths here have the same shape as parameter templates.
        /// organizations/calculate-usage fits organizations/{organization} with organization =
        /// calculate-usage, and organizations/active/today/usage fits
        /// organizations/active/{date}/usage with date = today. usagePerRep names its organization
        /// segment {orgId} rather than {organization}, so its action receives the value under that
        /// name; renaming any placeholder changes the route value the action gets. The
        /// usage/submit-number and usage/submit-number/raise templates have no organization segment
        /// at all.
        /// </summary>
        static IEndpointRouteBuilder AddUsageRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "getOrganizationUsage",
                    "organizations/{organization}/usage", "CloudOrganization", "GetOrganizationUsage")
                .MapCloudApiRoute(
                    "calculateOrganizationsUsage",
                    "organizations/calculate-usage", "CloudOrganization", "CalculateOrganizationsUsage")
                .MapCloudApiRoute(
                    "calculateOrganizationsUsagePerProject",
                    "organizations/calculate-usage/per-project", "CloudOrganization", "CalculateOrganizationsUsagePerProject")
                .MapCloudApiRoute(
                    "calculateOrganizationsUsageSummary",
                    "organizations/calculate-usage/summary", "CloudOrganization", "CalculateOrganizationsUsageSummary")
                .MapCloudApiRoute(
                    "usagePerRep",
                    "organizations/{orgId}/usage/repos", "CloudOrganization", "GetUsagePerRepository")
                .MapCloudApiRoute(
                    "usagePerRepBatch",
                    "organizations/calculate-usage/repos", "CloudOrganization", "CalculateUsagePerRepositoryBatch")
                .MapCloudApiRoute(
                    "getUsageSubmitNumber",
                    "organizations/{organization}/usage/submit-number", "CloudOrganization", "GetUsageSubmitNumber")
                .MapCloudApiRoute(
                    "raiseUsageSubmitNumber",
                    "organizations/{organization}/usage/submit-number/raise", "CloudOrganization", "RaiseUsageSubmitNumber")
                .MapCloudApiRoute(
                    "getUsageSubmitNumberEveryOrganization",
                    "usage/submit-number", "CloudOrganization", "GetUsageSubmitNumberForEveryOrganization")
                .MapCloudApiRoute(
                    "raiseUsageSubmitNumberEveryOrganization",
                    "usage/submit-number/raise", "CloudOrganization", "RaiseUsageSubmitNumberForEveryOrganization")
                .MapCloudApiRoute(
                    "getActiveOrganizationIdsDate",
                    "organizations/active/{date}/ids", "CloudOrganization", "GetActiveOrganizationIdsForDate")
                .MapCloudApiRoute(
                    "getActiveOrganizationsUsageToday",
                    "organizations/active/today/usage", "CloudOrganization", "CalculateUsageForOrganizationsActiveTodaySince")
                .MapCloudApiRoute(
                    "getActiveOrganizationsUsageDate",
                    "organizations/active/{date}/usage", "CloudOrganization", "GetActiveOrganizationsUsageForDate");
        }

        /// <summary>
        /// createUser, deleteUser and updateUser all use
        /// organizations/{organization}/users/{userName}. updateUsersAndGroups and
        /// reloadUsersAndGroups share organizations/{organization}/users. Each template thus serves
        /// several actions, and the user segment reaches the action as a route value named
        /// userName.
        /// </summary>
        static IEndpointRouteBuilder AddUserRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "createUser",
                    "organizations/{organization}/users/{userName}", "CloudOrganization", "CreateUser")
                .MapCloudApiRoute(
                    "deleteUser",
                    "organizations/{organization}/users/{userName}", "CloudOrganization", "DeleteUser")
                .MapCloudApiRoute(
                    "updateUser",
                    "organizations/{organization}/users/{userName}", "CloudOrganization", "UpdateUser")
                .MapCloudApiRoute(
                    "updateUsersAndGroups",
                    "organizations/{organization}/users", "CloudOrganization", "UpdateUsersAndGroups")
                .MapCloudApiRoute(
                    "reloadUsersAndGroups",
                    "organizations/{organization}/users", "CloudOrganization", "ReloadUsersAndGroups");
        }

        /// <summary>
        /// Membership routes carry two names. In organizations/org1/groups/devs/members/groups/qa,
        /// groupName is devs and childGroupName is qa, so swapping the placeholders would swap
        /// parent and child. Create, delete and rename share one template, as does each add/remove
        /// pair.
        /// </summary>
        static IEndpointRouteBuilder AddGroupRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "createGroup",
                    "organizations/{organization}/groups/{groupName}", "CloudOrganization", "CreateGroup")
                .MapCloudApiRoute(
                    "deleteGroup",
                    "organizations/{organization}/groups/{groupName}", "CloudOrganization", "DeleteGroup")
                .MapCloudApiRoute(
                    "renameGroup",
                    "organizations/{organization}/groups/{groupName}", "CloudOrganization", "RenameGroup")
                .MapCloudApiRoute(
                    "addUserToGroup",
                    "organizations/{organization}/groups/{groupName}/members/users/{userName}", "CloudOrganization", "AddUserToGroup")
                .MapCloudApiRoute(
                    "removeUserFromGroup",
                    "organizations/{organization}/groups/{groupName}/members/users/{userName}", "CloudOrganization", "RemoveUserFromGroup")
                .MapCloudApiRoute(
                    "addGroupToGroup",
                    "organizations/{organization}/groups/{groupName}/members/groups/{childGroupName}", "CloudOrganization", "AddGroupToGroup")
                .MapCloudApiRoute(
                    "removeGroupFromGroup",
                    "organizations/{organization}/groups/{groupName}/members/groups/{childGroupName}", "CloudOrganization", "RemoveGroupFromGroup");
        }

        /// <summary>
        /// The three organization-moving templates are fixed paths with no placeholders, all mapped
        /// to CloudOrganizationMoving, so the route itself carries no organization value.
        /// </summary>
        static IEndpointRouteBuilder AddOrganizationMovingRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "enqueueOutgoingMove",
                    "organization-moving/outgoing", "CloudOrganizationMoving", "EnqueueMovingOut")
                .MapCloudApiRoute(
                    "enqueueIncomingMove",
                    "organization-moving/incoming", "CloudOrganizationMoving", "EnqueueMovingIn")
                .MapCloudApiRoute(
                    "addHistoryEntry",
                    "organization-moving/outgoing/history", "CloudOrganizationMoving", "AddOutgoingOrganizationHistoryEntry");
        }

        /// <summary>
        /// Reading and updating lock rules use the same template,
        /// organizations/{organization}/lockrules, with different LockRules actions.
        /// </summary>
        static IEndpointRouteBuilder AddLockRulesRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "getLockRules",
                    "organizations/{organization}/lockrules", "LockRules", "GetOrganizationLockRules")
                .MapCloudApiRoute(
                    "updateGlobalLockRules",
                    "organizations/{organization}/lockrules", "LockRules", "UpdateOrganizationLockRules");
        }

        /// <summary>
        /// Merge rules are reachable under two path spellings. mergerules serves the
        /// organization-wide get and save actions. merge-rules serves per-rule actions: {id}
        /// selects one rule for GetOne, Edit and DeleteOne, while the bare merge-rules path serves
        /// GetAll, Create and DeleteMany.
        /// </summary>
        static IEndpointRouteBuilder AddMergeRulesRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "getMergeRules",
                    "organizations/{organization}/mergerules", "MergeRules", "GetOrganizationMergeRules")
                .MapCloudApiRoute(
                    "saveMergeRules",
                    "organizations/{organization}/mergerules", "MergeRules", "SaveOrganizationMergeRules")
                .MapCloudApiRoute(
                    "mergeRulesGetAll",
                    "organizations/{organization}/merge-rules", "MergeRules", "GetAll")
                .MapCloudApiRoute(
                    "mergeRulesGetOne",
                    "organizations/{organization}/merge-rules/{id}", "MergeRules", "GetOne")
                .MapCloudApiRoute(
                    "mergeRulesEdit",
                    "organizations/{organization}/merge-rules", "MergeRules", "Create")
                .MapCloudApiRoute(
                    "mergeRulesEdit",
                    "organizations/{organization}/merge-rules/{id}", "MergeRules", "Edit")
                .MapCloudApiRoute(
                    "mergeRulesEdit",
                    "organizations/{organization}/merge-rules", "MergeRules", "DeleteMany")
                .MapCloudApiRoute(
                    "mergeRulesEdit",
                    "organizations/{organization}/merge-rules/{id}", "MergeRules", "DeleteOne");
        }

        /// <summary>
        /// Edit constrains its segment as {triggerId:long}, so triggers/42 fits that template while
        /// triggers/abc does not. GetOne and DeleteOne use an unconstrained {id} that accepts any
        /// segment. Edit's action therefore receives the value as triggerId, not id.
        /// </summary>
        static IEndpointRouteBuilder AddTriggersRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "getTriggers",
                    "organizations/{organization}/triggers", "Triggers", "GetAll")
                .MapCloudApiRoute(
                    "getOneTrigger",
                    "organizations/{organization}/triggers/{id}", "Triggers", "GetOne")
                .MapCloudApiRoute(
                    "addTrigger",
                    "organizations/{organization}/triggers", "Triggers", "CreateTrigger")
                .MapCloudApiRoute(
                    "deleteOneTrigger",
                    "organizations/{organization}/triggers/{id}", "Triggers", "DeleteOne")
                .MapCloudApiRoute(
                    "editTrigger",
                    "organizations/{organization}/triggers/{triggerId:long}", "Triggers", "Edit");
        }

        /// <summary>
        /// Getting and updating the network allow list share
        /// organizations/{organization}/networkallowlist.
        /// </summary>
        static IEndpointRouteBuilder AddNetworkAllowListRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "getNetworkAllowList",
                    "organizations/{organization}/networkallowlist", "NetworkAllowList", "GetOrganizationNetworkAllowList")
                .MapCloudApiRoute(
                    "updateNetworkAllowList",
                    "organizations/{organization}/networkallowlist", "NetworkAllowList", "UpdateOrganizationNetworkAllowList");
        }

        /// <summary>
        /// Two separate paths, unityprojects and unityprojectids, map to distinct UnityProjects
        /// actions for the same organization.
        /// </summary>
        static IEndpointRouteBuilder AddUnityProjectsRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "getUnityProjects",
                    "organizations/{organization}/unityprojects", "UnityProjects", "GetUnityProjects")
                .MapCloudApiRoute(
                    "getUnityProjectIds",
                    "organizations/{organization}/unityprojectids", "UnityProjects", "GetUnityProjectIds");
        }

        /// <summary>
        /// Auth providers are created on the collection path and updated or removed by
        /// {providerName}, all handled by CloudOrganization rather than a controller of their own.
        /// </summary>
        static IEndpointRouteBuilder AddAuthProviderRoutes(this IEndpointRouteBuilder routes)
        {
            return routes
                .MapCloudApiRoute(
                    "createAuthProvider",
                    "organizations/{organization}/auth-providers", "CloudOrganization", "AddAuthProvider")
                .MapCloudApiRoute(
                    "updateAuthProvider",
                    "organizations/{organization}/auth-providers/{providerName}", "CloudOrganization", "UpdateAuthProvider")
                .MapCloudApiRoute(
                    "deleteAuthProvider",
                    "organizations/{organization}/auth-providers/{providerName}", "CloudOrganization", "RemoveAuthProvider");
        }

        /// <summary>
        /// Purge routes name the organization {orgName} instead of {organization}. {purgeId}
        /// selects one purge: organizations/o1/purge/7 reaches GetPurgeReport and
        /// organizations/o1/purge/7/run reaches RunPurge. CreatePurgeRequest is addressed by
        /// repository through {repoName}, and history uses the plural purges path.
        /// </summary>
        static IEndpointRouteBuilder AddPurgeRoutes(this IEndpointRouteBuilder routes)
        {
            return routes.MapCloudApiRoute(
                    "getPurgeHistory",
                    "organizations/{orgName}/purges", "Purge", "GetPurgeHistory")
                .MapCloudApiRoute(
                    "createPurgeRequest",
                    "organizations/{orgName}/repositories/{repoName}/purge", "Purge", "CreatePurgeRequest")
                .MapCloudApiRoute(
                    "runPurge",
                    "organizations/{orgName}/purge/{purgeId}/run", "Purge", "RunPurge")
                .MapCloudApiRoute(
                    "getPurgeReport",
                    "organizations/{orgName}/purge/{purgeId}", "Purge", "GetPurgeReport");
        }
    }
}
