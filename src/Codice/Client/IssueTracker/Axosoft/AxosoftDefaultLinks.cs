/*
 * Builds the default link for each Axosoft item kind. Each link ties the object id that
 * AxosoftExtension switches on to the REST path for that kind and to a browse page format whose
 * {0} takes the item number. GetDefaultAxosoftLink picks a link by the prefix parameter names that
 * AxosoftExtension defines, and returns null for any other name.
 */
namespace Codice.Client.IssueTracker.Axosoft
{
    class AxosoftDefaultLinks
    {
        /// <summary>
        /// These ids are the case labels in AxosoftExtension.LoadTaskFromAxosoftObject, so a new
        /// kind needs a matching case there.
        /// </summary>
        internal const string TASK_ID = "task";
        internal const string DEFECT_ID = "defect";
        internal const string FEATURE_ID = "feature";
        internal const string INCIDENT_ID = "incident";

        internal const string DefectServiceWeb = "/api/v4/defects";
        internal const string TaskServiceWeb = "/api/v4/tasks";
        internal const string IncidentServiceWeb = "/api/v4/incidents";
        internal const string FeatureServiceWeb = "/api/v4/features";
        internal const string UserServiceWeb = "/api/v4/users";
        internal const string StatusServiceWeb = "/api/v4/picklists/status";
        internal const string CustomFieldServiceWeb = "/api/v4/fields/custom";
        internal const string UPOauthTokenServiceWeb = "/api/oauth2/token";
        
        /// <summary>
        /// Default values for the prefix parameters that the factory builds.
        /// </summary>
        internal const string DEFECT_PREFIX = "def";
        internal const string TASK_PREFIX = "task";
        internal const string FEATURE_PREFIX = "feat";
        internal const string INCIDENT_PREFIX = "inc";

        /// <summary>
        /// These formats are relative to the configured root URL; OpenTaskExternally appends one
        /// and fills {0} with the item number, so 12 gives ViewItem.aspx?type=tasks&amp;id=12.
        /// </summary>
        const string DEFECT_BROWSE_WEB = "ViewItem.aspx?type=defects&id={0}";
        const string TASK_BROWSE_WEB = "ViewItem.aspx?type=tasks&id={0}";
        const string INCIDENT_BROWSE_WEB = "ViewItem.aspx?type=incidents&id={0}";
        const string FEATURE_BROWSE_WEB = "ViewItem.aspx?type=features&id={0}";

        /// <summary>
        /// Matching is exact and case-sensitive.
        /// </summary>
        internal static AxosoftConfigurationLink GetDefaultAxosoftLink(string axosoftId)
        {
            switch (axosoftId)
            {
                case "Tasks prefix":
                    return GetDefaultTaskLink();
                case "Defects prefix":
                    return GetDefaultDefectLink();
                case "Features prefix":
                    return GetDefaultFeatureLink();
                case "Incidents prefix":
                    return GetDefaultIncidentLink();
            }

            return null;
        }

        internal static AxosoftConfigurationLink GetDefaultDefectLink()
        {
            return BuildLink(DEFECT_ID, DefectServiceWeb, DEFECT_BROWSE_WEB);
        }

        internal static AxosoftConfigurationLink GetDefaultTaskLink()
        {
            return BuildLink(TASK_ID, TaskServiceWeb, TASK_BROWSE_WEB);
        }

        internal static AxosoftConfigurationLink GetDefaultFeatureLink()
        {
            return BuildLink(FEATURE_ID, FeatureServiceWeb, FEATURE_BROWSE_WEB);
        }

        internal static AxosoftConfigurationLink GetDefaultIncidentLink()
        {
            return BuildLink(INCIDENT_ID, IncidentServiceWeb, INCIDENT_BROWSE_WEB);
        }

        /// <summary>
        /// Every default link starts with an empty PlasticPrefix.
        /// </summary>
        static AxosoftConfigurationLink BuildLink(
            string axosoftObject, string axosoftService, string uri)
        {
            return new AxosoftConfigurationLink {
                PlasticPrefix = string.Empty,
                AxosoftObject = axosoftObject,
                AxosoftService = axosoftService,
                AxosoftURI = uri
            };
        }
    }
}
