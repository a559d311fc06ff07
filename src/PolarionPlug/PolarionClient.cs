/*
 * Wraps two Polarion SOAP services behind three operations: build a work item's web link, read a
 * field, and change a field. Build logs in through the session service and attaches the same
 * session behavior to the tracker client, so the tracker calls share the log-in's session. Each
 * public operation first loads the work item by project and id, and a missing or unresolvable item
 * ends it with WorkitemNotFound or null. Fields are then split between the work item's own
 * properties and custom fields, which are checked against the item's custom field keys.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

using PolarionPlug.Api;
using PolarionPlug.TrackerApi;

namespace PolarionPlug
{
    /// <summary>
    /// Reads and writes work item fields through the Polarion web services
    /// ("&lt;url&gt;/ws/services/..."). It logs in once, when built; the session goes with every
    /// call after it. The built-in fields title, description, status, type, severity and
    /// resolution are work item fields; any other name is a custom field. A status is changed by
    /// the workflow action that leads to it.
    /// </summary>
    internal class PolarionClient
    {
        /// <summary>
        /// These are outcomes, not errors. A service fault, and a missing workflow action for a
        /// status change, are thrown instead.
        /// </summary>
        internal enum FieldOperationResult
        {
            Success,
            WorkitemNotFound,
            FieldNotFound
        }

        /// <summary>
        /// Value is meaningful only with Success, and it can still be null then when the field is
        /// empty.
        /// </summary>
        internal class FieldValueResult
        {
            internal FieldOperationResult Result;
            internal string Value;
        }

        internal static PolarionClient Build(Config config)
        {
            // A trailing slash is trimmed so the paths join with one slash, so a configured URL of
            // 'x/' and one of 'x' give the same services URL.
            string servicesUrl = config.Url.TrimEnd('/') + "/ws/services/";
            // The same behavior instance is added to both endpoints below, so any session state it
            // holds is shared by the log-in channel and the tracker client.
            SessionBehavior session = new SessionBehavior();

            ChannelFactory<SessionWebService> sessionFactory = new ChannelFactory<SessionWebService>(
                BuildBinding(), new EndpointAddress(servicesUrl + "SessionWebService"));
            sessionFactory.Endpoint.EndpointBehaviors.Add(session);

            SessionWebService sessionService = sessionFactory.CreateChannel();
            // The reply body is ignored, and a failed log-in throws here before any client is
            // built. The log-in channel is closed at once, and the tracker uses its own channel.
            sessionService.logIn(new logInRequest { userName = config.User, password = config.Password });
            ((IClientChannel)sessionService).Close();

            TrackerWebServiceClient tracker = new TrackerWebServiceClient(
                BuildBinding(), new EndpointAddress(servicesUrl + "TrackerWebService"));
            tracker.Endpoint.EndpointBehaviors.Add(session);

            return new PolarionClient(config.Url.TrimEnd('/'), tracker);
        }

        /// <summary>
        /// Null when the project has no such work item.
        /// </summary>
        internal async Task<string> GetWorkItemUrl(string projectKey, string taskNumber)
        {
            WorkItem workItem = await GetWorkItem(projectKey, taskNumber);

            if (workItem == null)
                return null;

            // Both parts are escaped for the URL. For example, project 'A B' and id 'X-1' give
            // '<url>/#/project/A%20B/workitem?id=X-1'.
            return string.Format("{0}/#/project/{1}/workitem?id={2}",
                mUrl, Uri.EscapeDataString(projectKey), Uri.EscapeDataString(taskNumber));
        }

        internal async Task<FieldValueResult> GetWorkItemFieldValue(
            string projectKey, string taskNumber, string fieldName)
        {
            WorkItem workItem = await GetWorkItem(projectKey, taskNumber);

            if (workItem == null)
                return new FieldValueResult { Result = FieldOperationResult.WorkitemNotFound };

            string value;
            // Built-in names are matched first, so a custom field named like one of them, for
            // example 'title', cannot be read here.
            if (TryGetBuiltInField(workItem, fieldName, out value))
                return new FieldValueResult { Result = FieldOperationResult.Success, Value = value };

            // Checking the keys first tells a missing custom field (FieldNotFound) apart from one
            // that exists with no value (Success with a null Value).
            if (!await HasCustomField(workItem.uri, fieldName))
                return new FieldValueResult { Result = FieldOperationResult.FieldNotFound };

            getCustomFieldResponse response = await mTracker.getCustomFieldAsync(workItem.uri, fieldName);
            object customValue = response.getCustomFieldReturn?.value;

            return new FieldValueResult
            {
                Result = FieldOperationResult.Success,
                Value = customValue == null ? null : GetText(customValue)
            };
        }

        internal async Task<FieldOperationResult> TryUpdateFieldAsync(
            string projectKey, string taskNumber, string fieldName, string newValue)
        {
            WorkItem workItem = await GetWorkItem(projectKey, taskNumber);

            if (workItem == null)
                return FieldOperationResult.WorkitemNotFound;

            // Built-in names match case-insensitively, so 'Status' and 'STATUS' both go to the
            // workflow transition. Custom field keys below must match exactly.
            switch (fieldName.ToLowerInvariant())
            {
                case "status":
                    return await PerformTransition(workItem, newValue);
                case "title":
                    // The update object carries only the uri and the new value.
                    await mTracker.updateWorkItemAsync(new WorkItem { uri = workItem.uri, title = newValue });
                    return FieldOperationResult.Success;
                case "description":
                    // The description is sent as a Text whose type is plain text.
                    await mTracker.updateWorkItemAsync(new WorkItem
                    {
                        uri = workItem.uri,
                        description = new Text { type = "text/plain", content = newValue }
                    });
                    return FieldOperationResult.Success;
                case "type":
                case "severity":
                case "resolution":
                    WorkItem update = new WorkItem { uri = workItem.uri };
                    // Enumeration fields are set by option id, and newValue is used as that id
                    // unchanged.
                    EnumOptionId option = new EnumOptionId { id = newValue };
                    if (fieldName.Equals("type", StringComparison.OrdinalIgnoreCase)) update.type = option;
                    else if (fieldName.Equals("severity", StringComparison.OrdinalIgnoreCase)) update.severity = option;
                    else update.resolution = option;
                    await mTracker.updateWorkItemAsync(update);
                    return FieldOperationResult.Success;
            }

            // Any other name, including 'id', is treated as a custom field key and must exist on
            // the item.
            if (!await HasCustomField(workItem.uri, fieldName))
                return FieldOperationResult.FieldNotFound;

            await mTracker.setCustomFieldAsync(new CustomField
            {
                parentItemURI = workItem.uri,
                key = fieldName,
                value = newValue
            });
            return FieldOperationResult.Success;
        }

        async Task<FieldOperationResult> PerformTransition(WorkItem workItem, string status)
        {
            // If the item is already in the target status (compared case-insensitively), no action
            // is looked up or performed.
            if (workItem.status != null &&
                string.Equals(workItem.status.id, status, StringComparison.OrdinalIgnoreCase))
                return FieldOperationResult.Success;

            getAvailableActionsResponse actions = await mTracker.getAvailableActionsAsync(workItem.uri);

            // The first action whose target status matches is taken. For example, from 'open' with
            // actions leading to 'inprogress' and 'closed', the status 'Closed' picks the second.
            WorkflowAction action = actions.getAvailableActionsReturn?.FirstOrDefault(a =>
                a.targetStatus != null &&
                string.Equals(a.targetStatus.id, status, StringComparison.OrdinalIgnoreCase));

            // A missing action throws rather than returning a FieldOperationResult, and the
            // message names the current and the wanted status.
            if (action == null)
                throw new Exception(string.Format(
                    "No workflow action takes the workitem {0} from '{1}' to '{2}'.",
                    workItem.id, workItem.status?.id, status));

            await mTracker.performWorkflowActionAsync(workItem.uri, action.actionId);
            return FieldOperationResult.Success;
        }

        async Task<WorkItem> GetWorkItem(string projectKey, string taskNumber)
        {
            getWorkItemByIdResponse response = await mTracker.getWorkItemByIdAsync(projectKey, taskNumber);
            WorkItem workItem = response.getWorkItemByIdReturn;

            // An unresolvable item, or one without a uri, counts as not found, because every later
            // call addresses the item by uri.
            if (workItem == null || workItem.unresolvable || string.IsNullOrEmpty(workItem.uri))
                return null;

            return workItem;
        }

        async Task<bool> HasCustomField(string workItemUri, string fieldName)
        {
            getCustomFieldKeysResponse keys = await mTracker.getCustomFieldKeysAsync(workItemUri);

            // A null key list means the item has no custom fields. The match is ordinal, so
            // 'Priority' and 'priority' are different keys.
            return keys.getCustomFieldKeysReturn != null && keys.getCustomFieldKeysReturn.Any(
                k => string.Equals(k, fieldName, StringComparison.Ordinal));
        }

        static bool TryGetBuiltInField(WorkItem workItem, string fieldName, out string value)
        {
            switch (fieldName.ToLowerInvariant())
            {
                // 'id' can be read here, but TryUpdateFieldAsync has no built-in case for it.
                case "id": value = workItem.id; return true;
                case "title": value = workItem.title; return true;
                case "description": value = workItem.description?.content; return true;
                case "status": value = workItem.status?.id; return true;
                case "type": value = workItem.type?.id; return true;
                case "severity": value = workItem.severity?.id; return true;
                case "resolution": value = workItem.resolution?.id; return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// A custom value comes back as text, as an enumeration id or as rich text.
        /// </summary>
        static string GetText(object value)
        {
            switch (value)
            {
                case EnumOptionId option: return option.id;
                case Text text: return text.content;
                // A value the serializer could not map to a known type arrives as raw XML nodes,
                // whose text is joined. For example, nodes 'a' and 'b' give 'ab'.
                case System.Xml.XmlNode[] nodes: return string.Concat(nodes.Select(n => n.InnerText));
            }

            // Any other value, such as a number or a date, is formatted with the invariant
            // culture, so the text does not depend on the server's locale.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        static BasicHttpBinding BuildBinding()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            // Size and reader quotas are raised to their maximums so that large replies are not
            // rejected by the default limits.
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            // Lets the channel keep cookies the server sets and send them back on later calls.
            binding.AllowCookies = true;
            return binding;
        }

        PolarionClient(string url, TrackerWebServiceClient tracker)
        {
            mUrl = url;
            mTracker = tracker;
        }

        readonly string mUrl;
        readonly TrackerWebServiceClient mTracker;
    }
}
