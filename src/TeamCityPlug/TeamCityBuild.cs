/*
 * Works with builds through the TeamCity REST API. QueueBuildAsync posts a build document to the
 * queue and returns the id from the answer. QueryStatusAsync reads that build's state and status
 * attributes, and ParseStatus turns them into finished and succeeded flags. Every request goes
 * through TeamCityRequest.SendAsync with the caller's base address, Basic token and HttpClient, so
 * the queue call comes first to obtain the id the status reads need.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TeamCityPlug
{
    /// <summary>
    /// Queues a build of a build configuration and reads its state. The object spec and the
    /// comment travel as build parameters, along with the properties.
    /// </summary>
    internal static class TeamCityBuild
    {
        /// <summary>
        /// Raw attribute values as TeamCity sent them; either one is null when its attribute is
        /// absent.
        /// </summary>
        internal class Status
        {
            internal string State;
            internal string Result;
        }

        /// <summary>
        /// Returns the id TeamCity gives the queued build.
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
            // The object spec and comment are added first, so a caller property with the same name
            // becomes a second property element after them rather than replacing them.
            XElement parameters = new XElement("properties",
                BuildProperty(OBJECT_SPEC_PARAMETER, objectSpec),
                BuildProperty(COMMENT_PARAMETER, comment));

            if (properties != null)
            {
                foreach (KeyValuePair<string, string> property in properties)
                    parameters.Add(BuildProperty(property.Key, property.Value));
            }

            // A null comment becomes an empty text element, and the comment is sent both here and
            // as a build parameter.
            XElement build = new XElement("build",
                new XElement("buildType", new XAttribute("id", planName)),
                new XElement("comment", new XElement("text", comment ?? string.Empty)),
                parameters);

            string response = await TeamCityRequest.SendAsync(
                HttpMethod.Post, baseUri, "app/rest/buildQueue", authToken,
                build.ToString(), httpClient);

            // The root element of TeamCity's answer must carry an id attribute, or the check below
            // throws with the whole response.
            string id = XElement.Parse(response).Attribute("id")?.Value;

            if (string.IsNullOrEmpty(id))
                throw new Exception(string.Format(
                    "TeamCity did not give the id of the queued build of '{0}': {1}",
                    planName, response));

            return id;
        }

        internal static async Task<Status> QueryStatusAsync(
            Uri baseUri,
            string authToken,
            string executionId,
            HttpClient httpClient)
        {
            string response = await TeamCityRequest.SendAsync(
                HttpMethod.Get, baseUri,
                "app/rest/builds/id:" + Uri.EscapeDataString(executionId),
                authToken, null, httpClient);

            XElement build = XElement.Parse(response);

            return new Status
            {
                State = build.Attribute("state")?.Value,
                Result = build.Attribute("status")?.Value
            };
        }

        /// <summary>
        /// A build is finished in the "finished" state, and it succeeded when its status is
        /// "SUCCESS".
        /// </summary>
        internal static void ParseStatus(Status status, out bool isFinished, out bool succeeded)
        {
            // State "finished" with status "FAILURE" gives finished but not succeeded, while state
            // "running" gives neither. Case is ignored, and a null status gives neither.
            isFinished = status != null &&
                string.Equals(status.State, "finished", StringComparison.OrdinalIgnoreCase);

            succeeded = isFinished &&
                string.Equals(status.Result, "SUCCESS", StringComparison.OrdinalIgnoreCase);
        }

        static XElement BuildProperty(string name, string value)
        {
            return new XElement("property",
                new XAttribute("name", name),
                new XAttribute("value", value ?? string.Empty));
        }

        const string OBJECT_SPEC_PARAMETER = "env.PLASTICSCM_OBJECTSPEC";
        const string COMMENT_PARAMETER = "env.PLASTICSCM_COMMENT";
    }
}
