/*
 * Queues builds and reports their status on a continuous integration server through the
 * TeamCityPlug library. Build parses the configuration once, turning the user and password into an
 * auth token and the url into a Uri. Those values, the shared semaphore and a caller-supplied
 * HttpClient are reused on every request. Each request holds one throttle slot from start to
 * finish.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Devops
{
    internal class TeamCityPlug : IContinuousIntegrationPlug
    {
        private readonly string mAuthToken;
        private readonly Uri mBaseUri;
        private readonly SemaphoreSlim mPlugOperationsThrottle;
        /// <summary>
        /// Supplied by the caller and never disposed here.
        /// </summary>
        private readonly HttpClient mHttpClient;

        internal static TeamCityPlug Build(
            string configuration,
            SemaphoreSlim plugOperationsThrottle,
            HttpClient httpClient)
        {
            var config = global::TeamCityPlug.ParseConfig.Parse(configuration);

            var authToken =
                global::TeamCityPlug.TeamCityRequest.GetAuthToken(config.User, config.Password);

            // An invalid url makes the Uri constructor throw, so Build fails before any plug is
            // created.
            var uri = new Uri(config.Url);

            return new TeamCityPlug(uri,
                                    authToken,
                                    plugOperationsThrottle,
                                    httpClient);
        }

        private TeamCityPlug(
             Uri baseUri,
             string authToken,
             SemaphoreSlim plugOperationsThrottle,
             HttpClient httpClient)
        {
            mAuthToken = authToken;
            mBaseUri = baseUri;
            mPlugOperationsThrottle = plugOperationsThrottle;
            mHttpClient = httpClient;
        }

        async Task<string> IContinuousIntegrationPlug.LaunchPlan(
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties)
        {
            // Holds a slot of the shared semaphore for the whole queue request; the finally block
            // releases it even if the request throws.
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // Returns the library's result for the queued build unchanged.
                return await global::TeamCityPlug.TeamCityBuild.QueueBuildAsync(
                    mBaseUri, mAuthToken, planName,
                    objectSpec, comment, properties,
                    mHttpClient);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task<PlanStatus> IContinuousIntegrationPlug.GetPlanStatus(
            string planName,
            string executionId)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                var buildStatus = await global::TeamCityPlug.TeamCityBuild.QueryStatusAsync(
                    mBaseUri, mAuthToken,
                    executionId, mHttpClient);

                // The raw status from the query is split into the two flags; Explanation is left
                // empty because this plug produces none.
                global::TeamCityPlug.TeamCityBuild.ParseStatus(
                    buildStatus,
                    out bool finished, out bool succeeded);

                return new PlanStatus
                {
                    IsFinished = finished,
                    Succeeded = succeeded,
                    Explanation = string.Empty
                };
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }
    }
}
