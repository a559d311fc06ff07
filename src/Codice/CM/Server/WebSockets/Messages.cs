/*
 * Builds and reads the JSON text exchanged over the WebSocket connection with plugs and triggers.
 * Outgoing trigger events are objects with a "type" of "trigger", an "event" name and a
 * "properties" object. Outgoing requests carry a "requestId" and an "action" so that the plug's
 * reply can be matched back to them. Incoming text is classified by GetActionTypeFromMessage, and
 * replies are read field by field through JSONReader, with CheckError turning an "error" field
 * into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;

namespace Codice.CM.Server.WebSockets
{
    public static class Messages
    {
        /// <summary>
        /// Property names shared by the builders and the readers, so requests and replies agree on
        /// them.
        /// </summary>
        const string NAME = "name";
        const string ACTION = "action";
        const string REQUEST_ID = "requestId";

        /// <summary>
        /// With an "action", the text is parsed case-insensitively into the enum, so "login" or
        /// "LOGIN" both give Login and an unknown word gives Error. Without an action, a non-empty
        /// "requestId" marks a reply to one of the server's requests (Response), and anything else
        /// gives None.
        /// </summary>
        public static MessageActionType GetActionTypeFromMessage(string message)
        {
            string action = JSONReader.ReadProperty(message, ACTION);
            if (string.IsNullOrEmpty(action))
            {
                // Replies from plugs carry no action, only the id that the request builders below
                // wrote in, so the id alone decides Response.
                if (!string.IsNullOrEmpty(GetRequestId(message)))
                    return MessageActionType.Response;

                return MessageActionType.None;
            }

            MessageActionType result;
            if (!Enum.TryParse<MessageActionType>(action, true, out result))
                return MessageActionType.Error;

            return result;
        }

        internal static string GetNameField(string message)
        {
            return JSONReader.ReadProperty(message, NAME);
        }

        /// <summary>
        /// The branch name goes out under the key "branchFullName". The key order in the output is
        /// set by the sort in BuildTriggerMessage, not by the Add order here.
        /// </summary>
        internal static string BuildCodeReviewChangedMessage(
            string repoName,
            string branchId,
            string branchName,
            string branchOwner,
            string branchComment,
            string codeReviewId,
            string codeReviewTitle,
            string codeReviewStatus)
        {
            List<Property> properties = new List<Property>();

            properties.Add(new Property("repository", repoName));
            properties.Add(new Property("branchId", branchId));
            properties.Add(new Property("branchFullName", branchName));
            properties.Add(new Property("branchOwner", branchOwner));
            properties.Add(new Property("branchComment", branchComment));
            properties.Add(new Property("codeReviewId", codeReviewId));
            properties.Add(new Property("codeReviewTitle", codeReviewTitle));
            properties.Add(new Property("codeReviewStatus", codeReviewStatus));

            return BuildTriggerMessage("codeReviewChanged", properties);
        }

        /// <summary>
        /// Sends only repository and branch; after sorting, "branch" comes before "repository" in
        /// the properties object.
        /// </summary>
        internal static string BuildNewChangesetsMessage(string repoName, string branchName)
        {
            List<Property> properties = new List<Property>();

            properties.Add(new Property("repository", repoName));
            properties.Add(new Property("branch", branchName));

            return BuildTriggerMessage("newChangesets", properties);
        }

        /// <summary>
        /// Uses the same branch keys as the code review event, plus the attribute name and value.
        /// </summary>
        internal static string BuildBranchAttributeChangedMessage(
            string repoName,
            string branchId,
            string branchName,
            string attributeName,
            string attributeValue,
            string branchOwner,
            string branchComment)
        {
            List<Property> properties = new List<Property>();

            properties.Add(new Property("repository", repoName));
            properties.Add(new Property("branchId", branchId));
            properties.Add(new Property("branchFullName", branchName));
            properties.Add(new Property("branchOwner", branchOwner));
            properties.Add(new Property("branchComment", branchComment));
            properties.Add(new Property("attributeName", attributeName));
            properties.Add(new Property("attributeValue", attributeValue));

            return BuildTriggerMessage("branchAttributeChanged", properties);
        }

        /// <summary>
        /// The old name goes under "repository", the same key the other events use, and the new
        /// name goes under "newName".
        /// </summary>
        internal static string BuilRepositoryRenamedMessage(string oldName, string newName)
        {
            List<Property> properties = new List<Property>();

            properties.Add(new Property("repository", oldName));
            properties.Add(new Property("newName", newName));

            return BuildTriggerMessage("repositoryRenamed", properties);
        }

        /// <summary>
        /// From here down, each request puts the caller's requestId next to the action. The plug's
        /// reply must echo that id, which is how GetActionTypeFromMessage recognises the reply as a
        /// Response. The URL in the reply is read by GetIssueUrlFromMessage.
        /// </summary>
        internal static string BuildGetIssueUrlRequestMessage(string requestId, string projectKey, string taskNumber)
        {
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getIssueUrl"),
                new JProperty("taskNumber", taskNumber),
                new JProperty("projectKey", projectKey));

            return request.ToString();
        }

        /// <summary>
        /// Asks for the value of the field named by fieldName with the action "getFieldValue". The
        /// reply's "value" is read by GetIssueStatusFromMessage.
        /// </summary>
        internal static string BuildGetIssueStatusRequestMessage(string requestId, string projectKey, string taskNumber, string fieldName)
        {
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getFieldValue"),
                new JProperty("taskNumber", taskNumber),
                new JProperty("projectKey", projectKey),
                new JProperty("fieldName", fieldName));

            return request.ToString();
        }

        /// <summary>
        /// Has the same shape as the get request, with the action "setFieldValue" and an extra
        /// newValue.
        /// </summary>
        internal static string BuildSetIssueStatusRequestMessage(string requestId, string projectKey, string taskNumber, string fieldName, string newValue)
        {
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "setFieldValue"),
                new JProperty("taskNumber", taskNumber),
                new JProperty("projectKey", projectKey),
                new JProperty("fieldName", fieldName),
                new JProperty("newValue", newValue));

            return request.ToString();
        }

        /// <summary>
        /// The taskNumbers list becomes a JSON array in list order, for example ["12","15"].
        /// </summary>
        internal static string BuildCreateReleaseMessage(string requestId, string projectKey, string releaseName, string releaseComment, List<string> taskNumbers)
        {
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "createRelease"),
                new JProperty("projectKey", projectKey),
                new JProperty("releaseName", releaseName),
                new JProperty("releaseComment", releaseComment),
                new JProperty("taskNumbers", new JArray(taskNumbers)));

            return request.ToString();
        }

        /// <summary>
        /// The reply's "tasks" list is read by GetReleaseTasksFromMessage.
        /// </summary>
        internal static string BuildGetReleaseTasksMessage(string requestId, string projectKey, string releaseName)
        {
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getReleaseTasks"),
                new JProperty("projectKey", projectKey),
                new JProperty("releaseName", releaseName));

            return request.ToString();
        }

        /// <summary>
        /// This request holds the request id, the "notify" action, the text and the
        /// recipients.
        /// </summary>
        internal static string BuildNotifyMessage(string requestId, string message, List<string> recipients)
        {
            // The recipients become a JSON array in list order.
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "notify"),
                new JProperty("message", message),
                new JProperty("recipients", new JArray(recipients)));

            return request.ToString();
        }

        /// <summary>
        /// The properties dictionary is emitted as a nested JSON object sorted by key, so entries b
        /// and a go out as a then b, whatever the dictionary's enumeration order. The reply's
        /// "value" is read by GetExecutionIdFromMessage.
        /// </summary>
        internal static string BuildLaunchPlanMessage(
            string requestId,
            string planName, string objectSpec, string comment,
            Dictionary<string, string> properties)
        {
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "launchPlan"),
                new JProperty("planName", planName),
                new JProperty("objectSpec", objectSpec),
                new JProperty("comment", comment),
                new JProperty("properties",
                    new JObject(properties
                        .OrderBy(p => p.Key)
                        .Select(p => new JProperty(p.Key, p.Value)))));
            return request.ToString();
        }

        /// <summary>
        /// The reply is read by GetPlanStatusFromMessage.
        /// </summary>
        internal static string BuildGetPlanStatusMessage(string requestId, string planName, string executionId)
        {
            JObject request = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getStatus"),
                new JProperty("planName", planName),
                new JProperty("executionId", executionId));

            return request.ToString();
        }

        /// <summary>
        /// The URL, status and execution id replies all use the "value" field; these three readers
        /// differ only by name.
        /// </summary>
        internal static string GetIssueUrlFromMessage(string message)
        {
            return JSONReader.ReadProperty(message, "value");
        }

        internal static string GetIssueStatusFromMessage(string message)
        {
            return JSONReader.ReadProperty(message, "value");
        }

        internal static List<string> GetReleaseTasksFromMessage(string message)
        {
            return JSONReader.ReadPropertyList(message, "tasks");
        }

        internal static string GetExecutionIdFromMessage(string message)
        {
            return JSONReader.ReadProperty(message, "value");
        }

        /// <summary>
        /// bool.TryParse leaves a field false when the property is missing or is not "true"/"false"
        /// (case ignored). A reply without isFinished therefore reads as not finished. Explanation
        /// is kept exactly as read.
        /// </summary>
        internal static PlanStatus GetPlanStatusFromMessage(string message)
        {
            var status = new PlanStatus();

            bool.TryParse(JSONReader.ReadProperty(message, "isFinished"), out status.IsFinished);
            bool.TryParse(JSONReader.ReadProperty(message, "succeeded"), out status.Succeeded);
            status.Explanation = JSONReader.ReadProperty(message, "explanation");

            return status;
        }

        internal static string GetRequestId(string message)
        {
            return JSONReader.ReadProperty(message, REQUEST_ID);
        }

        /// <summary>
        /// Returns quietly when "error" is absent or empty. Otherwise it throws a plain Exception
        /// whose message is the plug's error text.
        /// </summary>
        internal static void CheckError(string message)
        {
            var error = JSONReader.ReadProperty(message, "error");
            if (string.IsNullOrEmpty(error))
                return;

            throw new Exception(error);
        }

        /// <summary>
        /// Shared by the four event builders. Properties are sorted by name with the default string
        /// comparer, so the output does not depend on Add order; for example, repositoryRenamed
        /// yields "newName" before "repository".
        /// </summary>
        static string BuildTriggerMessage(string eventText, List<Property> properties)
        {
            JObject message = new JObject(
                new JProperty("type", "trigger"),
                new JProperty("event", eventText),
                new JProperty("properties",
                    new JObject(properties
                        .OrderBy(p => p.Name)
                        .Select(p => new JProperty(p.Name, p.Value)))));

            return message.ToString();
        }

        /// <summary>
        /// An immutable name/value pair used only to collect event properties before
        /// BuildTriggerMessage sorts them.
        /// </summary>
        class Property
        {
            internal readonly string Name;
            internal readonly string Value;

            internal Property(string name, string value)
            {
                Name = name;
                Value = value;
            }
        }
    }
}
