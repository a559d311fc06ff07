/*
 * Registers every route of the DevOps admin area through MapAdminAreaRoute, which prefixes each
 * template with "devops/" and each route name with "devops-". Build maps the area root first and
 * then one group per controller: API keys, dashboard, intro, mergebots, plugs and the learn-more
 * pages. Templates are relative to the area prefix, so "plugs" becomes the URL "devops/plugs".
 * Parameters in braces become route values for the action, and a trailing question mark makes one
 * optional.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class DevOpsAdminRoutes
    {
        /// <summary>
        /// Passed as the area for every route here; it is also lowercased to build both the URL
        /// prefix and the route-name prefix.
        /// </summary>
        private const string AREA_NAME = "DevOps";

        internal static void Build(IEndpointRouteBuilder endpoints)
        {
            // An empty template maps the bare "devops" URL, named "devops-default", to the
            // dashboard index, the same action that "devops/dashboard" reaches below.
            endpoints.MapAdminAreaRoute(AREA_NAME, "default", string.Empty, "Dashboard", "Index");
            BuildApiKeysRoutes(endpoints);
            BuildDashboardRoutes(endpoints);
            BuildIntroRoutes(endpoints);
            BuildMergebotsRoutes(endpoints);
            BuildPlugsRoutes(endpoints);
            BuildLearnMoreRoutes(endpoints);
        }

        /// <summary>
        /// Maps the ApiKeys controller. Connection keys and user keys each get list, single, create
        /// and delete endpoints, with the key taken from the {apiKey} segment where one key is
        /// addressed. Creating and editing a user key take no key in the URL.
        /// </summary>
        private static void BuildApiKeysRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-index", "api-keys", "ApiKeys", "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-generate-id", "api-keys/id/generate", "ApiKeys", "GenerateApiKeyId");

            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-get-all-conn", "api-keys/all/connection", "ApiKeys", "GetAllConnApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-get-conn", "api-keys/{apiKey}/connection", "ApiKeys", "GetConnApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-create-conn", "api-keys/{apiKey}/connection/create", "ApiKeys", "CreateConnApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-delete-conn", "api-keys/{apiKey}/connection/delete", "ApiKeys", "DeleteConnApiKey");

            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-get-all-user", "api-keys/all/user", "ApiKeys", "GetAllUserApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-get-user", "api-keys/{apiKey}/user", "ApiKeys", "GetUserApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-create-user", "api-keys/user/create", "ApiKeys", "CreateUserApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-edit-user", "api-keys/user/edit", "ApiKeys", "EditUserApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "api-keys-delete-user", "api-keys/{apiKey}/user/delete", "ApiKeys", "DeleteUserApiKey");

            // The routes named form-... use a separate "keys/user" prefix; "keys/user/{apiKey}"
            // reaches the same EditUserApiKey action as "api-keys/user/edit", but carries the key
            // as a route value.
            endpoints.MapAdminAreaRoute(AREA_NAME, "form-api-keys-create-user", "keys/user/new", "ApiKeys", "NewUserApiKey");
            endpoints.MapAdminAreaRoute(AREA_NAME, "form-api-keys-edit-user", "keys/user/{apiKey}", "ApiKeys", "EditUserApiKey");
        }

        /// <summary>
        /// Maps the Dashboard controller: the daily report, starting and stopping mergebots and
        /// plugs, and the two partial views.
        /// </summary>
        private static void BuildDashboardRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-index", "dashboard", "Dashboard", "Index");

            // Because {daysago?} is optional, both "devops/dashboard/daily-report/bot1" and
            // "devops/dashboard/daily-report/bot1/3" reach DailyMergeReport, the first without a
            // daysago value.
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-daily-report", "dashboard/daily-report/{mergebotName}/{daysago?}", "Dashboard", "DailyMergeReport");
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-start-mergebot", "dashboard/start-mergebot", "Dashboard", "StartMergebot");
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-stop-mergebot", "dashboard/stop-mergebot", "Dashboard", "StopMergebot");
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-start-plug", "dashboard/start-plug", "Dashboard", "StartPlug");
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-stop-plug", "dashboard/stop-plug", "Dashboard", "StopPlug");
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-mergebot-partial", "dashboard/mergebot-partial", "Dashboard", "MergebotPartial");
            endpoints.MapAdminAreaRoute(AREA_NAME, "dashboard-plug-partial", "dashboard/plug-partial", "Dashboard", "PlugPartial");
        }

        private static void BuildIntroRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "intro-index", "intro", "Intro", "Index");
        }

        /// <summary>
        /// Maps the Mergebots controller, which serves both mergebots and custom mergebot types.
        /// Type routes use the "mergebottypes" prefix and take {mergebotTypeName}, while bot routes
        /// take {mergebotName}.
        /// </summary>
        private static void BuildMergebotsRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-index", "mergebots", "Mergebots", "Index");

            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebottypes-custom-new", "mergebottypes/custom/new", "Mergebots", "AddCustomMergebotType");

            // "mergebots/new/" reaches NewMergebotConfigSession, while adding a type name segment
            // sends the request to NewMergebot instead.
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-new-config-session", "mergebots/new/", "Mergebots", "NewMergebotConfigSession");
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-new-config-session-restore", "mergebots/new/{mergebotTypeName}", "Mergebots", "NewMergebot");

            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-edit", "mergebots/edit/{mergebotName}", "Mergebots", "EditMergebot");
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-new-save-session", "mergebots/session/savenew", "Mergebots", "SaveNewMergebotSession");
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-edit-save-session", "mergebots/session/saveedit", "Mergebots", "SaveEditMergebotSession");

            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebottypes-edit-save-session", "mergebottypes/session/saveedit", "Mergebots", "SaveEditCustomMergebotType");
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebottypes-custom-edit", "mergebottypes/custom/edit/{mergebotTypeName}", "Mergebots", "EditCustomMergebotType");
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebottypes-custom-delete", "mergebottypes/custom/{mergebotTypeName}/delete", "Mergebots", "DeleteCustomMergebotType");

            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-delete", "mergebots/{mergebotName}/delete", "Mergebots", "DeleteMergebot");
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-random-name", "mergebots/random-name", "Mergebots", "GetRandomBotName");
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebots-log", "mergebots/log", "Mergebots", "GetLog");
        }

        /// <summary>
        /// Maps the Plugs controller for plugs, custom plug types, logs, API key creation and
        /// connection checks, taking {plugName} or {plugTypeName} where one item is addressed.
        /// </summary>
        private static void BuildPlugsRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-index", "plugs", "Plugs", "Index");

            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-types-custom-new", "plugs/types/custom/new", "Plugs", "AddCustomPlugType");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-types-custom-edit", "plugs/types/custom/{plugTypeName}/edit", "Plugs", "EditCustomPlugType");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-edit", "plugs/{plugName}/edit", "Plugs", "EditPlug");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-types-edit-save-session", "plugs/types/save-session/edit", "Plugs", "SaveEditCustomPlugType");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-types-custom-delete", "plugs/types/custom/{plugTypeName}/delete", "Plugs", "DeleteCustomPlugType");

            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-delete", "plugs/{plugName}/delete", "Plugs", "DeletePlug");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-log", "plugs/log", "Plugs", "GetLog");

            // Both routes reach NewPlug. The second adds a literal "category" segment and a
            // required {plugType} value before the optional type name, so
            // "devops/plugs/new/category/x" sets plugType to "x".
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-new-from-scratch", "plugs/new/{plugTypeName?}", "Plugs", "NewPlug");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-new-from-mergebot", "plugs/new/category/{plugType}/{plugTypeName?}", "Plugs", "NewPlug");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-new-api-key", "plugs/api-key/new", "Plugs", "NewAPIKey");

            // Connection checks are split by whether the plug is being created or edited, and each
            // has its own action.
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-new-checkconnection", "plugs/new/checkconnection", "Plugs", "CheckPlugConnectionForCreation");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plugs-edit-checkconnection", "plugs/edit/checkconnection", "Plugs", "CheckPlugConnectionForEdition");
        }

        /// <summary>
        /// Maps the LearnMore info pages. Both take a {name} value, and the "mergebots/types" or
        /// "plugs/types" segment selects the Mergebot or Plug action.
        /// </summary>
        private static void BuildLearnMoreRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "mergebot-type-info", "mergebots/types/{name}/info", "LearnMore", "Mergebot");
            endpoints.MapAdminAreaRoute(AREA_NAME, "plug-type-info", "plugs/types/{name}/info", "LearnMore", "Plug");
        }
    }
}
