/*
 * Holds the relative route templates that the client uses for its web API calls, grouped by
 * service area. It also has two helpers that turn the current edition and operating system into
 * the lowercase tokens used in the last-version route. The templates carry string.Format
 * placeholders, so callers must format each one with the right number of arguments before
 * combining it with a base address. Some routes begin with a slash and some do not.
 */
namespace Codice.Client.Common.WebApi
{
    public static class WebApiEndpoints
    {
        public static class LastVersion
        {
            /// <summary>
            /// This template has three placeholders, and formatting it with fewer than three
            /// arguments throws FormatException at the call site.
            /// </summary>
            public const string NewVersion = "/api/lastversion/after/{0}/for/{1}/{2}";

            public static string GetEditionString(Codice.CM.Common.Edition edition)
            {
                // Each of the four known editions maps to its own lowercase token; for example,
                // Edition.Team gives "team".
                if (edition == Codice.CM.Common.Edition.Enterprise)
                    return "enterprise";
                else if (edition == Codice.CM.Common.Edition.Team)
                    return "team";
                else if (edition == Codice.CM.Common.Edition.Cloud)
                    return "cloud";
                else if (edition == Codice.CM.Common.Edition.Dvcs)
                    return "dvcs";

                // Any other edition value falls back to the same token as Enterprise.
                return "enterprise";
            }

            /// <summary>
            /// Windows is tested first, then macOS, where Arm64 machines get the separate
            /// "macos-arm64" token. Any platform that matches neither check is reported as "linux".
            /// </summary>
            public static string GetPlatformString()
            {
                if (Codice.Utils.PlatformIdentifier.IsWindows())
                    return "windows";

                if (Codice.Utils.PlatformIdentifier.IsMac())
                {
                    if (Codice.Utils.PlatformIdentifier.IsArm64())
                        return "macos-arm64";

                    return "macos";
                }

                return "linux";
            }
        }

        public static class Authentication
        {
            /// <summary>
            /// Unlike the Cloud routes, these have no leading slash. Both OAuth templates take a
            /// session value, and the authorize template also takes an extra first argument.
            /// </summary>
            public const string SignUp = "api/authentication/signup";
            public const string OAuthToken = "api/oauth/token/session/{0}";
            public const string OAuthAuthorize = "api/oauth/{0}/authorize/session/{1}";
        }

        public static class Cloud
        {
            public const string Organizations = "/api/cloud/organizations";
            public const string GetDatacenters = "/api/cloud/datacenters";
            public const string GetSSOProviders = "/api/cloud/organizations/{0}/sso-providers";
            public const string GetRegionData = "/api/cloud/organizations/{0}/region";
            public const string IsValidOrganization = "/api/cloud/organizations/{0}/is-valid";
            /// <summary>
            /// This route takes four arguments: the organization plus the application, version and
            /// platform query values. string.Format inserts them as given, without any URL
            /// escaping.
            /// </summary>
            public const string GetOrganizationHelpActions = "/api/cloud/organizations/{0}/help-actions?application={1}&version={2}&platform={3}";
            public const string GetWelcomePage = "/api/cloud/organizations/{0}/welcome-page";
            public const string SendOrganizationsEmail = "/api/cloud/send-organizations-email";
        }

        public static class Event
        {
            public const string PutEvents = "/event";
        }

        /// <summary>
        /// Routes for the Unity services side; among these, only the WebServices route starts with
        /// a slash.
        /// </summary>
        public static class UnityServices
        {
            public static class Authentication
            {
                public const string CreateJWTToken = "api/auth/v1/genesis-token-exchange/unity";
            }

            public static class Plastic
            {
                public const string CreateSubscription = "api/plastic/v1/unity-organizations/{0}/subscriptions";
            }

            public static class UnityLegacy
            {
                public const string GetOrganizations = "api/unity/legacy/v1/users/me/organizations";
            }

            public static class WebServices
            {
                public const string GetOrganizationRegion = "/api/plastic-webservices/v1/organizations/{0}";
            }
        }
    }
}
