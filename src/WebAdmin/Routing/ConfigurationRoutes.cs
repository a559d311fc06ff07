/*
 * Registers the Configuration area's admin pages. Build maps a default route for the area and then
 * calls one Build* helper per page group. Each helper passes the shared area name, a route name, a
 * URL template, a controller and an action to MapAdminAreaRoute. Most groups follow one pattern:
 * an Index page on the bare section path plus save, render or management actions beneath it.
 * Nothing is returned or stored; all routes are added to the builder passed in.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class ConfigurationRoutes
    {
        /// <summary>
        /// Every route in this class is mapped into this one area, so changing this value moves all
        /// of them together.
        /// </summary>
        const string AREA_NAME = "Configuration";

        /// <summary>
        /// The first mapping uses an empty template and points at Network/Index, so the area root
        /// shows the same page that network-index serves under the network path. The helpers only
        /// add routes and never read each other's results, so the order of the calls here only sets
        /// the order of registration.
        /// </summary>
        internal static void Build(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "default", string.Empty, "Network", "Index");

            BuildNetworkRoutes(endpoints);

            BuildAuthenticationRoutes(endpoints);

            BuildStorageRoutes(endpoints);

            BuildAdvancedRoutes(endpoints);

            BuildAuditRoutes(endpoints);

            BuildSecurityRoutes(endpoints);

            BuildLockRoutes(endpoints);

            BuildMergeRulesRoutes(endpoints);
        }

        /// <summary>
        /// Besides Index and Save, network/renderport maps to a RenderPort action on the same
        /// controller.
        /// </summary>
        static void BuildNetworkRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "network-index",
                "network", "Network", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "network-render-port",
                "network/renderport", "Network", "RenderPort");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "network-save",
                "network/save", "Network", "Save");
        }

        /// <summary>
        /// User and group management lives here. {name} carries the user or group being edited or
        /// removed, so authentication/user/u1 reaches EditUser and authentication/user/u1/remove
        /// reaches RemoveUser. The remove-from-group routes take two values: {group} for the
        /// containing group and {name} for the member.
        /// </summary>
        static void BuildAuthenticationRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-index",
                "authentication", "Authentication", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-change-mode",
                "authentication/change-mode", "Authentication", "ChangeAuthMode");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-save-ldap-settings",
                "authentication/ldap/settings", "Authentication", "SaveLdapSettings");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-generate-ldap-token",
                "authentication/ldap/generate-token", "Authentication", "GenerateLdapToken");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-test-connection",
                "authentication/test-connection", "Authentication", "TestConnection");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-add-user",
                "authentication/add-user", "Authentication", "AddUser");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-edit-user",
                "authentication/user/{name}", "Authentication", "EditUser");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-rename-user",
                "authentication/rename-user", "Authentication", "RenameUser");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-reset-password",
                "authentication/reset-user-password", "Authentication", "ResetPassword");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-remove-user",
                "authentication/user/{name}/remove", "Authentication", "RemoveUser");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-add-group",
                "authentication/add-group", "Authentication", "AddGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-edit-group",
                "authentication/group/{name}", "Authentication", "EditGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-rename-group",
                "authentication/rename-group", "Authentication", "RenameGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-remove-group",
                "authentication/group/{name}/remove", "Authentication", "RemoveGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-add-user-to-group",
                "authentication/group/{name}/add-user", "Authentication", "AddUserToGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-add-group-to-group",
                "authentication/group/{name}/add-group", "Authentication", "AddGroupToGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-remove-user-from-group",
                "authentication/group/{group}/remove-user/{name}", "Authentication", "RemoveUserFromGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "auth-up-remove-group-from-group",
                "authentication/group/{group}/remove-group/{name}", "Authentication", "RemoveGroupFromGroup");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "save-saml-settings",
                "authentication/save-saml-settings", "Authentication", "SaveSamlSettings");
        }

        /// <summary>
        /// Storage has only an Index page and a jet/save action.
        /// </summary>
        static void BuildStorageRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "storage-index",
                "storage", "Storage", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "storage-save-jet",
                "storage/jet/save", "Storage", "SaveJet");
        }

        /// <summary>
        /// Advanced settings add a trigger-variable render route alongside Index and Save.
        /// </summary>
        static void BuildAdvancedRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "advanced-index",
                "advanced", "Advanced", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "advanced-render-trigger-variable",
                "advanced/trigger-variable", "Advanced", "RenderTriggerVariable");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "advanced-save",
                "advanced/save", "Advanced", "Save");
        }

        /// <summary>
        /// Audit has only Index and Save.
        /// </summary>
        static void BuildAuditRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "audit-index",
                "audit", "Audit", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "audit-save",
                "audit/save", "Audit", "Save");
        }

        /// <summary>
        /// Security adds change-password and reset-admin actions beside Index.
        /// </summary>
        static void BuildSecurityRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "security-index",
                "security", "Security", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "security-change-password",
                "security/change-password", "Security", "ChangePassword");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "security-reset-admin",
                "security/reset-admin", "Security", "ResetAdmin");
        }

        /// <summary>
        /// Lock rules pair Index and Save with a render-rule route mapped to RenderLockRule.
        /// </summary>
        static void BuildLockRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "lock-rules-index",
                "lock-rules", "LockRules", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "lock-rules-render-lock-rule",
                "lock-rules/render-rule", "LockRules", "RenderLockRule");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "lock-rules-save",
                "lock-rules/save", "LockRules", "Save");
        }

        /// <summary>
        /// Merge rules add two render routes beside Index and Save: render-rule for RenderMergeRule
        /// and render-atribute-matching for RenderAttributeMatching.
        /// </summary>
        static void BuildMergeRulesRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "merge-rules-index",
                "merge-rules", "MergeRules", "Index");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "merge-rules-render-merge-rule",
                "merge-rules/render-rule", "MergeRules", "RenderMergeRule");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "merge-rules-render-matching",
                "merge-rules/render-atribute-matching", "MergeRules", "RenderAttributeMatching");
            endpoints.MapAdminAreaRoute(
                AREA_NAME, "merge-rules-save",
                "merge-rules/save", "MergeRules", "Save");
        }
    }
}
