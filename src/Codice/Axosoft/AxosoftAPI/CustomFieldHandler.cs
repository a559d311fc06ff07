/*
 * Finds a custom field's internal name from its display label for one item kind. The Url field
 * must be set before any call. The access token and a type derived from the object prefix go in
 * the query string. The returned list is scanned for the first label that matches exactly.
 */
using System.Collections.Specialized;
using Newtonsoft.Json;

using Codice.Client.IssueTracker.Axosoft;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class CustomFieldHandler
    {
        public string Url;

        internal string GetFieldNameFromFieldLabel(
            string securityToken,
            string fieldLabel,
            string ontimeObjectTypePrefix)
        {
            NameValueCollection queryString = new NameValueCollection()
            {
                { "access_token", securityToken },
                { "type", GetFieldType(ontimeObjectTypePrefix) }
            };

            AxosoftAPIResponse response = APIRequest.MakeGetRequest(Url, queryString);

            if (!response.Success)
            {
                return null;
            }

            CustomFieldListResponse fieldListResponse =
                JsonConvert.DeserializeObject<CustomFieldListResponse>(response.ResponseData);

            // The label comparison is case-sensitive and ordinal; null comes back both when the
            // request fails and when no label matches.
            foreach (CustomField field in fieldListResponse.Fields)
            {
                if (field.Label.Equals(fieldLabel))
                {
                    // We must return the field NAME and not the LABEL
                    return field.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps "def", "task", "feat" and "inc" to plural type names; any other prefix sends an
        /// empty type.
        /// </summary>
        string GetFieldType(string ontimeObjectTypePrefix)
        {
            switch (ontimeObjectTypePrefix)
            {
                case AxosoftConstants.DEFECT_PLASTIC_PREFIX:
                    return AxosoftConstants.DEFECTS_AXOSOFT_TYPE;

                case AxosoftConstants.TASK_PLASTIC_PREFIX:
                    return AxosoftConstants.TASKS_AXOSOFT_TYPE;

                case AxosoftConstants.FEATURE_PLASTIC_PREFIX:
                    return AxosoftConstants.FEATURES_AXOSOFT_TYPE;

                case AxosoftConstants.INCIDENT_PLASTIC_PREFIX:
                    return AxosoftConstants.INCIDENTS_AXOSOFT_TYPE;

                default:
                    return string.Empty;
            }
        }
    }
}
