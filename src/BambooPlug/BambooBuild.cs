/*
 * Drives a Bamboo build in three steps. QueueBuildAsync posts a queue request whose query string
 * carries the object spec, the comment and any extra properties as plan variables, and returns the
 * build number from the XML reply. The caller passes that number to QueryStatusAsync, which reads
 * the result of "plan-number" and keeps its life cycle and build state strings. ParseStatus turns
 * those strings into finished and succeeded flags. BambooRestClient does all HTTP work, and every
 * call takes the caller's HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

using Codice.LogWrapper;

namespace BambooPlug
{
    /// <summary>
    /// Queues a build of a plan through the Bamboo REST API and reads its result. The object
    /// spec, the comment and the properties travel as plan variables.
    /// </summary>
    internal static class BambooBuild
    {
        /// <summary>
        /// Either field is null when the reply carries neither an attribute nor a child element of
        /// that name.
        /// </summary>
        internal class Status
        {
            internal string LifeCycleState;
            internal string BuildState;
        }

        /// <summary>
        /// Returns the build number Bamboo gives the queued build; it is the execution id that
        /// QueryStatusAsync takes.
        /// </summary>
        internal static async Task<string> QueueBuildAsync(
            Uri baseUri,
            string authToken,
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties,
            HttpClient httpClient)
        {
            StringBuilder endpoint = new StringBuilder();
            // For plan "PRJ-PLAN" this starts
            // "rest/api/latest/queue/PRJ-PLAN?executeAllStages=true". The "?" is already present,
            // so every variable is appended with "&".
            endpoint.AppendFormat(
                "rest/api/latest/queue/{0}?executeAllStages=true",
                Uri.EscapeDataString(planName));

            AppendVariable(endpoint, OBJECT_SPEC_VARIABLE, objectSpec);
            AppendVariable(endpoint, COMMENT_VARIABLE, comment);

            // A null dictionary only skips the extra variables. A property with a reserved
            // variable name is appended a second time rather than replacing it.
            if (properties != null)
            {
                foreach (KeyValuePair<string, string> property in properties)
                    AppendVariable(endpoint, property.Key, property.Value);
            }

            // The request body is empty; everything Bamboo needs travels in the URL.
            string response = await BambooRestClient.PostAsync(
                baseUri, endpoint.ToString(), authToken, string.Empty, httpClient);

            if (string.IsNullOrEmpty(response))
                throw new Exception(string.Format(
                    "Bamboo did not queue a build of the plan '{0}'.", planName));

            XmlDocument doc = LoadXml(response);
            // GetAttribute returns an empty string, not null, for a missing attribute, so both
            // cases fall into the check below.
            string buildNumber = doc.DocumentElement.GetAttribute("buildNumber");

            if (string.IsNullOrEmpty(buildNumber))
                throw new Exception(string.Format(
                    "Bamboo did not give a build number for the plan '{0}': {1}",
                    planName, response));

            mLog.DebugFormat("Queued build {0} of plan {1}", buildNumber, planName);
            return buildNumber;
        }

        internal static async Task<Status> QueryStatusAsync(
            Uri baseUri,
            string authToken,
            string planName,
            string executionId,
            HttpClient httpClient)
        {
            // Plan "PRJ-PLAN" with execution id "7" gives "rest/api/latest/result/PRJ-PLAN-7".
            string endpoint = string.Format(
                "rest/api/latest/result/{0}-{1}",
                Uri.EscapeDataString(planName),
                Uri.EscapeDataString(executionId));

            string response = await BambooRestClient.GetAsync(
                baseUri, endpoint, authToken, httpClient);

            // A null status makes ParseStatus report the build as not finished, so a caller
            // polling keeps waiting.
            if (string.IsNullOrEmpty(response))
                return null;

            XmlDocument doc = LoadXml(response);

            Status result = new Status();
            result.LifeCycleState = ReadValue(doc, "lifeCycleState");
            result.BuildState = ReadValue(doc, "buildState");
            return result;
        }

        /// <summary>
        /// A build is finished once its life cycle is "Finished" (or it was not built at all),
        /// and it succeeded when its state is "Successful".
        /// </summary>
        internal static void ParseStatus(
            Status status,
            out bool isFinished,
            out bool succeeded)
        {
            // Both flags are preset so every early return leaves them assigned; a NotBuilt build
            // counts as finished but succeeds only if its state reads Successful.
            isFinished = false;
            succeeded = false;

            if (status == null)
                return;

            isFinished =
                IsState(status.LifeCycleState, "Finished") ||
                IsState(status.LifeCycleState, "NotBuilt");

            if (!isFinished)
                return;

            succeeded = IsState(status.BuildState, "Successful");
        }

        static void AppendVariable(StringBuilder endpoint, string name, string value)
        {
            // An empty value is still appended as "name=", while a null value or an empty name
            // adds nothing.
            if (string.IsNullOrEmpty(name) || value == null)
                return;

            endpoint.AppendFormat(
                "&bamboo.variable.{0}={1}",
                Uri.EscapeDataString(name),
                Uri.EscapeDataString(value));
        }

        static XmlDocument LoadXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Bamboo gives the values either as attributes of the root element or as its children.
        /// </summary>
        static string ReadValue(XmlDocument doc, string name)
        {
            // A non-empty attribute wins. SelectSingleNode then looks for a child element of that
            // name, and null comes back when there is neither.
            string attribute = doc.DocumentElement.GetAttribute(name);
            if (!string.IsNullOrEmpty(attribute))
                return attribute;

            XmlNode node = doc.DocumentElement.SelectSingleNode(name);
            return node == null ? null : node.InnerText;
        }

        static bool IsState(string state, string expected)
        {
            return string.Equals(state, expected, StringComparison.OrdinalIgnoreCase);
        }

        const string OBJECT_SPEC_VARIABLE = "plasticscm.objectspec";
        const string COMMENT_VARIABLE = "plasticscm.comment";

        static readonly ILog mLog = LogManager.GetLogger("bamboobuild");
    }
}
