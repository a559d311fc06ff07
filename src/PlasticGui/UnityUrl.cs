/*
 * Builds browser links for product pages, documentation and the cloud dashboard. Static pages are
 * fixed constants, while dashboard links come from asking PlasticWebApiUris.BuildDefault for the
 * cloud address of a relative path. For Plastic dashboard pages, GetUnityDashboardPlasticBaseUrl
 * chooses one of two path shapes by checking whether the organization name starts with a digit.
 * The public methods then append the escaped organization name, repository name and item id.
 * UnityOrganizations and CloudDrive compute their base address once, in a static field, and join
 * their arguments to it without escaping.
 */
using System;

using Codice.Client.Common.WebApi;

namespace PlasticGui
{
    public static class UnityUrl
    {
        /// <summary>
        /// Each getter returns a fixed constant, with no formatting or escaping.
        /// </summary>
        public static class DevOps
        {
            public static string GetSignUp()
            {
                return GET_STARTED_UNITY_DEVOPS_URL;
            }

            public static string GetPrivacyPolicy()
            {
                return PRIVACY_POLICY_URL;
            }

            public static string GetTermsOfService()
            {
                return TERMS_OF_SERVICE_URL;
            }

            const string GET_STARTED_UNITY_DEVOPS_URL =
                "https://service-store.unity.com/order/create?sku=UTY-CLD-BLD";

            const string PRIVACY_POLICY_URL =
                "https://unity.com/legal/privacy-policy";
            const string TERMS_OF_SERVICE_URL =
                "https://unity.com/legal/terms-of-service";
        }

        public static class Documentation
        {
            public static string SmartLocks()
            {
                // Each documentation link joins the docs base, the product section and a page
                // slug. ReleaseAndRemoveLock adds an in-page anchor after '#'.
                return UNITY_VERSION_CONTROL_BASE_URI + SMART_LOCKS_URI;
            }

            public static string ReleaseAndRemoveLock()
            {
                return UNITY_VERSION_CONTROL_BASE_URI + RELEASE_AND_REMOVE_LOCK_URI;
            }

            public static string DynamicWorkspaces()
            {
                return UNITY_VERSION_CONTROL_BASE_URI + DYNAMIC_WORKSPACES_URI;
            }

            public static string MergeRequests()
            {
                return UNITY_VERSION_CONTROL_BASE_URI + MERGE_REQUESTS_URI;
            }

            const string SMART_LOCKS_URI = "smart-locks";
            const string RELEASE_AND_REMOVE_LOCK_URI = "use-smart-locks#release-a-locked-file";
            const string DYNAMIC_WORKSPACES_URI = "dynamic-workspaces";
            const string MERGE_REQUESTS_URI = "merge-requests";
            /// <summary>
            /// This constant refers to UNITY_DOCS_BASE_URI, which is declared after it. C# resolves
            /// constant references regardless of declaration order, so moving these lines changes
            /// nothing.
            /// </summary>
            const string UNITY_VERSION_CONTROL_BASE_URI =
                UNITY_DOCS_BASE_URI + "unity-version-control/";
            const string UNITY_DOCS_BASE_URI = "https://docs.unity.com/";
        }

        public static class UnityWebsite
        {
            /// <summary>
            /// Uses the same base-plus-slug scheme as Documentation.
            /// </summary>
            public static string DevOps()
            {
                return UNITY_BASE_URI + DEVOPS_URI;
            }

            public static string Gluon()
            {
                return UNITY_BASE_URI + GLUON_URI;
            }

            const string GLUON_URI = "solutions/version-control-artists";
            const string DEVOPS_URI = "products/unity-devops";
            const string UNITY_BASE_URI = "https://unity.com/";
        }

        public static class UnityDashboard
        {
            public static class Plastic
            {
                public static string Get()
                {
                    // Both default values start with a letter, so this yields the legacy-style
                    // base path with no organization or project segment appended.
                    return GetUnityDashboardPlasticBaseUrl(DEFAULT_ORGANIZATION_NAME, DEFAULT_PROJECT_NAME);
                }

                /// <summary>
                /// The deep link is appended after "?url=" exactly as passed, without escaping. Any
                /// '&amp;' inside it would therefore start a new query parameter.
                /// </summary>
                public static string DeepLinkToHttp(string deepLinkUrl)
                {
                    string QUERY_ANALYTICS = "/public/plastic-scm/desktop?url=";
                    return PlasticWebApiUris.BuildDefault().GetUnityCloudUriString(QUERY_ANALYTICS) + deepLinkUrl;
                }

                /// <summary>
                /// This shape is shared by the methods below: the base path, then the escaped
                /// organization name, "repositories", the escaped repository name and a tail with
                /// the numeric id. For example, org "acme", repo "game" and review 42 give the base
                /// plus "/acme/repositories/game/code-reviews/42".
                /// </summary>
                public static string GetForCodeReview(string orgName, string projectGuid, string repName, long reviewId)
                {
                    return string.Format("{0}/{1}/repositories/{2}/code-reviews/{3}",
                        GetUnityDashboardPlasticBaseUrl(orgName, projectGuid),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName),
                        Codice.Utils.URLUtils.Get().EscapeUrl(repName),
                        reviewId);
                }

                public static string GetForChangesetDiffs(string orgName, string projectGuid, string repName, long changesetId)
                {
                    return string.Format("{0}/{1}/repositories/{2}/changesets/{3}",
                        GetUnityDashboardPlasticBaseUrl(orgName, projectGuid),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName),
                        Codice.Utils.URLUtils.Get().EscapeUrl(repName),
                        changesetId);
                }

                /// <summary>
                /// The id goes through Math.Abs, so a shelveset id of -12 produces a path ending in
                /// "/shelvesets/12".
                /// </summary>
                public static string GetForShelvesetDiffs(string orgName, string projectGuid, string repName, long shelvesetId)
                {
                    return string.Format("{0}/{1}/repositories/{2}/shelvesets/{3}",
                        GetUnityDashboardPlasticBaseUrl(orgName, projectGuid),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName),
                        Codice.Utils.URLUtils.Get().EscapeUrl(repName),
                        Math.Abs(shelvesetId));
                }

                public static string GetForRequestBranchReview(string orgName, string projectGuid, string repName, long branchId)
                {
                    return string.Format("{0}/{1}/repositories/{2}/branches/request-review/branch/{3}",
                        GetUnityDashboardPlasticBaseUrl(orgName, projectGuid),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName),
                        Codice.Utils.URLUtils.Get().EscapeUrl(repName),
                        branchId);
                }

                public static string GetForRequestChangesetReview(string orgName, string projectGuid, string repName, long changesetId)
                {
                    return string.Format("{0}/{1}/repositories/{2}/changesets/request-review/changeset/{3}",
                        GetUnityDashboardPlasticBaseUrl(orgName, projectGuid),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName),
                        Codice.Utils.URLUtils.Get().EscapeUrl(repName),
                        changesetId);
                }

                /// <summary>
                /// No project is supplied, so the "default" project name fills the project slot.
                /// For an organization name starting with a digit, the base then contains
                /// "projects/default".
                /// </summary>
                public static string GetForConfigureLockRules(string orgName)
                {
                    return string.Format("{0}/{1}/lock-rules",
                        GetUnityDashboardPlasticBaseUrl(orgName, DEFAULT_PROJECT_NAME),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName));
                }

                /// <summary>
                /// The path shape depends on whether a project GUID is supplied, not on the digit
                /// check used elsewhere. With a null or empty GUID, the legacy seats page is used.
                /// </summary>
                public static string GetForInviteUsers(
                    string orgName,
                    string projectGuid,
                    UnityCloudRequestSource requestSource)
                {
                    string escapedOrgName = Codice.Utils.URLUtils.Get().EscapeUrl(orgName);
                    string query = string.IsNullOrEmpty(projectGuid) ?
                        string.Format(INVITE_MEMBERS_LEGACY_ORGS, escapedOrgName) :
                        string.Format(INVITE_MEMBERS_UNITY_ORGS, escapedOrgName, projectGuid);

                    string url = PlasticWebApiUris.BuildDefault().
                        GetUnityCloudUriString(query);

                    // The URL is re-parsed so that the source parameter can be merged with any
                    // query the template already carries, such as "tab=members".
                    UriBuilder uriBuilder = new(url);
                    var queryParameters = Codice.Utils.HttpUtility.ParseQueryString(uriBuilder.Query);
                    // None adds nothing. Editor is written as "source=editor" by lowercasing the
                    // enum name.
                    if (requestSource != UnityCloudRequestSource.None)
                        queryParameters["source"] = requestSource.ToString().ToLower();

                    string queryParametersStr = queryParameters.ToString();
                    // An empty parameter string clears the query.
                    uriBuilder.Query = string.IsNullOrEmpty(queryParametersStr) ? string.Empty : queryParametersStr;

                    // AbsoluteUri gives the escaped, canonical form of the built address.
                    return uriBuilder.Uri.AbsoluteUri;
                }

                /// <summary>
                /// This is a legacy-only path: the organization always sits under the "default"
                /// organization segment, whatever its first character.
                /// </summary>
                public static string GetForManageUsersLegacyOrg(string orgName)
                {
                    return PlasticWebApiUris.BuildDefault().
                        GetUnityCloudUriString(
                            string.Format(MANAGE_USERS_LEGACY_ORGS,
                                Codice.Utils.URLUtils.Get().EscapeUrl(orgName)));
                }

                /// <summary>
                /// Each '/' in the repository name is replaced by the UrlEncode form of '/' before
                /// the whole name is path-encoded. The organization name here goes through
                /// HttpUtility.UrlEncode rather than URLUtils.EscapeUrl.
                /// </summary>
                public static string GetForRepository(string orgName, string projectId, string repName)
                {
                    string repNameReplacingForwardSlashes = repName.Replace(
                        "/",
                        Codice.Utils.HttpUtility.UrlEncode("/"));

                    string repEscapedNameReplacingForwardSlashes =
                        Codice.Utils.HttpUtility.UrlPathEncode(repNameReplacingForwardSlashes);

                    return string.Format("{0}/{1}/repositories/{2}",
                        GetUnityDashboardPlasticBaseUrl(orgName, projectId),
                        Codice.Utils.HttpUtility.UrlEncode(orgName),
                        repEscapedNameReplacingForwardSlashes);
                }

                /// <summary>
                /// Uses the same default-project substitution as GetForConfigureLockRules, ending
                /// in "/profile".
                /// </summary>
                public static string GetForConfigureOrganizationSettings(string orgName)
                {
                    return string.Format("{0}/{1}/profile",
                        GetUnityDashboardPlasticBaseUrl(orgName, DEFAULT_PROJECT_NAME),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName));
                }

                public static string GetForConfigureRepositorySettings(string orgName, string projectGuid, string repName)
                {
                    return string.Format("{0}/{1}/repositories/{2}/settings",
                        GetUnityDashboardPlasticBaseUrl(orgName, projectGuid),
                        Codice.Utils.URLUtils.Get().EscapeUrl(orgName),
                        Codice.Utils.URLUtils.Get().EscapeUrl(repName));
                }

                // This static method handles the creation of the UnityDashboard Plastic base URL string
                // based on whether the organization is legacy (non-Genesis) or Unity (Genesis).
                // 
                // Legacy organizations: do not have a Genesis ID (or GUID).
                // Unity organizations: have a Genesis ID (or GUID).
                private static string GetUnityDashboardPlasticBaseUrl(string orgName, string projectGuid)
                {
                    // Checks if we're in a legacy (non-Genesis) org or a Unity (Genesis) org
                    string orgId = IsGenesisOrgId(orgName) ? orgName : DEFAULT_ORGANIZATION_NAME;

                    // Determines the appropriate URL structure based on whether the org is legacy or Unity.
                    // In Unity (Genesis) orgs, the project GUID is included in the URL; in legacy orgs, it's omitted.
                    string unityCloudUrl = orgId == DEFAULT_ORGANIZATION_NAME ?
                        string.Format(UNITY_DASHBOARD_ORGANIZATIONS_BASE_URL_LEGACY_ORG_ID, orgId) :
                        string.Format(UNITY_DASHBOARD_ORGANIZATIONS_BASE_URL_UNITY_ORG_ID, orgId, projectGuid);

                    // Example: org "12345" with project "p1" gives
                    // "/home/organizations/12345/projects/p1/plastic-scm/organizations". Org
                    // "acme" gives the path with "default" and no projects segment, and its
                    // project GUID is ignored. The host part comes from BuildDefault.
                    return PlasticWebApiUris
                        .BuildDefault().GetUnityCloudUriString(unityCloudUrl);
                }

                // This static method checks whether an org name is a non-legacy Unity (Genesis) organization through its guid
                private static bool IsGenesisOrgId(string organizationName)
                {
                    // A null or empty name is treated as legacy.
                    if (string.IsNullOrEmpty(organizationName))
                        return false;

                    // Only the first character is checked: "9abc" counts as a Genesis id and
                    // "acme" does not.
                    return char.IsDigit(organizationName[0]);
                }

                /// <summary>
                /// Both defaults hold the same value. GetUnityDashboardPlasticBaseUrl compares the
                /// chosen org id against DEFAULT_ORGANIZATION_NAME to pick the legacy template.
                /// </summary>
                const string DEFAULT_ORGANIZATION_NAME = "default";
                const string DEFAULT_PROJECT_NAME = "default";
                const string MANAGE_USERS_LEGACY_ORGS = "/home/organizations/default/plastic-scm/organizations/{0}/users";
                const string INVITE_MEMBERS_LEGACY_ORGS = "/home/organizations/default/plastic-scm/organizations/{0}/seats";
                /// <summary>
                /// This template carries its own "?tab=members" query, which GetForInviteUsers
                /// keeps when it adds the source parameter.
                /// </summary>
                const string INVITE_MEMBERS_UNITY_ORGS = "/home/organizations/{0}/projects/{1}/details?tab=members";
                const string UNITY_DASHBOARD_ORGANIZATIONS_BASE_URL_LEGACY_ORG_ID =
                    "/home/organizations/{0}/plastic-scm/organizations";
                const string UNITY_DASHBOARD_ORGANIZATIONS_BASE_URL_UNITY_ORG_ID =
                    "/home/organizations/{0}/projects/{1}/plastic-scm/organizations";
            }


            public static class UnityOrganizations
            {
                public static string GetManageOrganizationUrl(string genesisOrgId)
                {
                    // The organization id is appended unescaped to a base that is computed once,
                    // when the class is first used.
                    return UNITY_DASHBOARD_ORGANIZATIONS_BASE_URL + "/" + genesisOrgId + "/settings/general";
                }

                public static string GetProjectsUrl(string genesisOrgId)
                {
                    return UNITY_DASHBOARD_ORGANIZATIONS_BASE_URL + "/" + genesisOrgId + "/projects";
                }

                public static string GetManageProjectUrl(string genesisOrgId, string projectId)
                {
                    // Project pages extend GetProjectsUrl; for example, org "o1" and project "p1"
                    // give the base plus "/o1/projects/p1/details".
                    return GetProjectsUrl(genesisOrgId) + "/" + projectId + "/details";
                }

                public static string GetManageMembersUrl(string genesisOrgId, string projectId)
                {
                    return GetProjectsUrl(genesisOrgId) + "/" + projectId + "/members";
                }

                /// <summary>
                /// A static field, so BuildDefault is evaluated once, during type initialization,
                /// and not on every call.
                /// </summary>
                static string UNITY_DASHBOARD_ORGANIZATIONS_BASE_URL =
                   PlasticWebApiUris.BuildDefault().GetUnityCloudUriString("/home/organizations");
            }

            public static class CloudDrive
            {
                public static string GetWorkspaces(string orgName)
                {
                    // Every CloudDrive link joins the base, the organization name, "workspaces"
                    // and any drive and path parts by plain concatenation. Slashes and spaces in
                    // the arguments therefore pass through unchanged.
                    return UNITY_DASHBOARD_CLOUD_DRIVE_BASE_URL + "/" + orgName + "/workspaces";
                }

                public static string GetWorkspace(string orgName, string driveGuid)
                {
                    return UNITY_DASHBOARD_CLOUD_DRIVE_BASE_URL + "/" + orgName + "/workspaces/" + driveGuid;
                }

                public static string GetWorkspaceDirPath(string orgName, string driveGuid, string path)
                {
                    // GetWorkspaceDirPath uses a "/tree/" segment and GetWorkspaceItemPath an
                    // "/item/" segment; otherwise the two links are built the same way.
                    return UNITY_DASHBOARD_CLOUD_DRIVE_BASE_URL + "/" + orgName + "/workspaces/" +
                        driveGuid + "/tree/" + path;
                }

                public static string GetWorkspaceItemPath(string orgName, string driveGuid, string path)
                {
                    return UNITY_DASHBOARD_CLOUD_DRIVE_BASE_URL + "/" + orgName + "/workspaces/" +
                        driveGuid + "/item/" + path;
                }

                /// <summary>
                /// As in UnityOrganizations, this is computed once at type initialization. The two
                /// path literals are joined into one constant at compile time.
                /// </summary>
                static string UNITY_DASHBOARD_CLOUD_DRIVE_BASE_URL =
                    PlasticWebApiUris.BuildDefault().GetUnityCloudUriString("/home/organizations/default/" +
                        "devops-cloud/drive/organizations");
            }

            public enum UnityCloudRequestSource
            {
                /// <summary>
                /// With None, GetForInviteUsers adds no source parameter to the invite link.
                /// </summary>
                None,
                Editor
            }
        }
    }
}
