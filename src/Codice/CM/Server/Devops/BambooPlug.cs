/*
 * Connects the continuous integration plug interface to the BambooPlug library. Build parses the
 * configuration text, turns the user and password into an auth token once, and stores that token
 * with the base URI, a shared semaphore and a shared HttpClient. LaunchPlan queues a build and
 * GetPlanStatus queries one and maps its state to a PlanStatus. Both calls hold one slot of the
 * semaphore for the whole remote call and give it back in a finally block, so everyone sharing
 * that semaphore has a bounded number of plug operations running at once.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using BambooPlug;

namespace Codice.CM.Server.Devops
{
    internal class BambooPlug : IContinuousIntegrationPlug
    {
        async Task<string> IContinuousIntegrationPlug.LaunchPlan(
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties)
        {
            // The wait sits before the try, so a wait that fails never reaches the finally, and
            // Release is only called for a slot that was actually taken.
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // Returns the string produced by QueueBuildAsync unchanged.
                return await global::BambooPlug.BambooBuild.QueueBuildAsync(
                    mBaseUri, mAuthToken,
                    planName,
                    objectSpec,
                    comment,
                    properties,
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
                global::BambooPlug.BambooBuild.Status status = await
                    global::BambooPlug.BambooBuild.QueryStatusAsync(
                        mBaseUri, mAuthToken,
                        planName,
                        executionId,
                        mHttpClient);

                // ParseStatus reduces the raw status to two flags. Explanation is always left
                // empty, so callers get no text about the outcome.
                global::BambooPlug.BambooBuild.ParseStatus(
                    status,
                    out bool isFinished,
                    out bool succeeded);

                PlanStatus result = new PlanStatus();
                result.IsFinished = isFinished;
                result.Succeeded = succeeded;
                result.Explanation = string.Empty;
                return result;
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        /// <summary>
        /// Parsing, URI creation and token creation happen here, before the constructor. A
        /// malformed configuration or URL therefore throws when the plug is built, and the token is
        /// computed only once per plug.
        /// </summary>
        internal static BambooPlug Build(
            string configuration,
            SemaphoreSlim plugOperationsThrottle,
            HttpClient httpClient)
        {
            global::BambooPlug.Config config = global::BambooPlug.ParseConfig.Parse(configuration);
            var baseUrl = new Uri(config.Url);
            string authToken = global::BambooPlug.BambooRestClient.GetAuthToken(config.User, config.Password);
            return new BambooPlug(baseUrl, authToken, plugOperationsThrottle, httpClient);
        }

        private BambooPlug(
            Uri baseUri,
            string authToken,
            SemaphoreSlim plugOperationsThrottle,
            HttpClient httpClient)
        {
            mBaseUri = baseUri;
            mAuthToken = authToken;
            mPlugOperationsThrottle = plugOperationsThrottle;
            mHttpClient = httpClient;
        }

        private readonly Uri mBaseUri;
        private readonly string mAuthToken;
        private readonly SemaphoreSlim mPlugOperationsThrottle;
        private readonly HttpClient mHttpClient;
    }
}
