/*
 * Posts a new release to the api/releases endpoint as a JSON object, sending it through TtsRequest
 * so an error status throws. The response body is not used.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace TtsPlug
{
    /// <summary>
    /// Creates a release of a project with the tasks integrated in it.
    /// </summary>
    internal static class TtsReleaseCreator
    {
        internal static async Task BuildRelease(
            string project,
            string releaseName,
            string releaseComment,
            List<string> taskNumbers,
            Config config)
        {
            // A null comment is sent as an empty string and a null list as an empty JSON array, so
            // all four keys are always in the body.
            string body = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "project", project },
                { "name", releaseName },
                { "comment", releaseComment ?? string.Empty },
                { "tasks", taskNumbers ?? new List<string>() }
            });

            await TtsRequest.SendAsync(HttpMethod.Post, config, "api/releases",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
    }
}
