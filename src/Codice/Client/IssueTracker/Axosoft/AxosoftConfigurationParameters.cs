/*
 * Keys read from the issue-tracker configuration; their values set endpoints, credentials,
 * prefixes and filters.
 */
namespace Codice.Client.IssueTracker.Axosoft
{
    public static class AxosoftConfigurationParameters
    {
        public const string AXOSOFT_ROOT_URL = "Axosoft Root URL";
        public const string CLIENT_ID = "Client ID";
        public const string CLIENT_SECRET = "Client secret";
        /// <summary>
        /// An empty prefix value leaves that item kind without a link.
        /// </summary>
        public const string DEFECTS_PREFIX_PARAM = "Defects prefix";
        public const string FEATURES_PREFIX_PARAM = "Features prefix";
        public const string INCIDENTS_PREFIX_PARAM = "Incidents prefix";
        /// <summary>
        /// Stored encrypted and decrypted before each token request.
        /// </summary>
        public const string PASSWORD = "Password";
        public const string TASKS_PREFIX_PARAM = "Tasks prefix";
        public const string USER = "User";
        public const string PLASTIC_SCM_FIELD_NAME_PARAM = "Plastic SCM custom field name";
        /// <summary>
        /// Comma-separated; entries are not trimmed.
        /// </summary>
        public const string PENDING_STATES_PARAM = "Pending status list";
    }
}
