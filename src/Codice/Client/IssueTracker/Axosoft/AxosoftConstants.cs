/*
 * Fixed values for working with the tracker API: endpoint paths, status values, and the
 * identifiers that map item kinds between the two systems.
 */
namespace Codice.Client.IssueTracker.Axosoft
{
    public static class AxosoftConstants
    {
        /// <summary>
        /// Assignee id 0 means unassigned and yields an empty owner.
        /// </summary>
        internal const int NO_ASSIGNED_USER_ID = 0;

        internal const int OPEN_STATUS_ID = 1;
        internal const string OPEN_STATUS_NAME = "Open";

        // OnTime Root paths
        internal const string AUTHENTICATION_URI = "/api/oauth2/token";
        /// <summary>
        /// Paths appended directly to the configured root URL.
        /// </summary>
        internal const string CUSTOM_FIELD_URI = "/api/v4/fields/custom";
        internal const string USERS_RELATIVE_URI = "/api/v4/users";
        internal const string STATUS_URI = "/api/v4/picklists/status";

        // OnTime Services paths
        internal const string DEFECT_AXOSOFT_ID = "defect";
        /// <summary>
        /// Kind ids passed to the link store to get service URLs, and also used as each handler's
        /// ObjectType.
        /// </summary>
        internal const string TASK_AXOSOFT_ID = "task";
        internal const string FEATURE_AXOSOFT_ID = "feature";
        internal const string INCIDENT_AXOSOFT_ID = "incident";

        // URI custom fields
        internal const string DEFECTS_AXOSOFT_TYPE = "defects";
        /// <summary>
        /// Sent as the type filter when listing custom fields.
        /// </summary>
        internal const string TASKS_AXOSOFT_TYPE = "tasks";
        internal const string FEATURES_AXOSOFT_TYPE = "features";
        internal const string INCIDENTS_AXOSOFT_TYPE = "incidents";

        // Plastic objects prefixes
        internal const string DEFECT_PLASTIC_PREFIX = "def";
        /// <summary>
        /// Keys for choosing the custom field type per kind.
        /// </summary>
        internal const string TASK_PLASTIC_PREFIX = "task";
        internal const string FEATURE_PLASTIC_PREFIX = "feat";
        internal const string INCIDENT_PLASTIC_PREFIX = "inc";

        // Axosoft object prefixes
        internal const string DEFECT_AXOSOFT_PREFIX = "defect";
        /// <summary>
        /// Matched against the object type in MarkAsOpen and AppendCheckingLog.
        /// </summary>
        internal const string TASK_AXOSOFT_PREFIX = "task";
        internal const string FEATURE_AXOSOFT_PREFIX = "feature";
        internal const string INCIDENT_AXOSOFT_PREFIX = "incident";
    }
}
