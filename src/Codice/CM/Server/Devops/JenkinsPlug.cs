/*
 * Runs Jenkins jobs as continuous integration plans and reports their status. LaunchPlan queues a
 * build and returns the queued item id. Because a queued item may not have a build URL yet,
 * GetPlanStatus accepts either an absolute build URL or a queued item id. It resolves an id into a
 * URL and caches that mapping in a dictionary. The cache has its own single-slot semaphore,
 * separate from the DevOps throttle that every public operation holds. Entries are removed when a
 * build finishes and when a new build is queued under that id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using JenkinsPlug;

namespace Codice.CM.Server.Devops
{
    class JenkinsPlug : IContinuousIntegrationPlug
    {
        internal static JenkinsPlug Build(
            string configuration,
            DevOpsThrottle plugOperationsDevOpsThrottle,
            System.Net.Http.HttpClient httpClient)
        {
            Config config = ParseConfig.Parse(configuration);
            JenkinsBuild jenkinsBuild = new JenkinsBuild(
                config.Url, config.User, config.Password, httpClient);

            return new JenkinsPlug(jenkinsBuild, plugOperationsDevOpsThrottle);
        }

        async Task<string> IContinuousIntegrationPlug.LaunchPlan(
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties)
        {
            // The throttle is held for the whole operation, including the network call to Jenkins,
            // and is released in finally.
            await mPlugOperationsDevOpsThrottle.WaitAsync("LaunchPlan");

            try
            {
                string queuedItemId = await mJenkinsBuild.QueueBuildAsync(
                    planName, objectSpec, comment, properties);

                // Drops any cached URL under this id, so the first status query resolves it from
                // Jenkins rather than from an older mapping.
                await RemoveBuildUrlForQueuedItem(queuedItemId);

                return queuedItemId;
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }

        async Task<PlanStatus> IContinuousIntegrationPlug.GetPlanStatus(string planName, string executionId)
        {
            await mPlugOperationsDevOpsThrottle.WaitAsync("GetPlanStatus");

            try
            {
                PlanStatus planStatus = new PlanStatus();
                planStatus.Explanation = string.Empty;

                string buildUrl = executionId;

                // A well-formed absolute URL is used directly as the build URL; anything else is
                // treated as a queued item id to resolve.
                if (!Uri.IsWellFormedUriString(executionId, UriKind.Absolute))
                {
                    BuildUrlResolveResult result = await GetBuildUrlFromQueuedItem(planName, executionId);

                    if (result.Result == BuildUrlResolveResult.ResolveResult.MustRetry)
                    {
                        // The item is still queued or the lookup failed, so it is reported as
                        // unfinished, not succeeded and with an empty explanation.
                        return planStatus;
                    }

                    if (result.Result == BuildUrlResolveResult.ResolveResult.NotFoundInApi)
                    {
                        planStatus.IsFinished = true;
                        planStatus.Succeeded = false;
                        planStatus.Explanation = "Couldn't find the build anywhere in Jenkins";
                        return planStatus;
                    }

                    buildUrl = result.Url;

                    // Only a fresh API resolution sets TranslatedBuildId, exposing the URL to the
                    // caller; a cache hit leaves it null.
                    if (result.Result == BuildUrlResolveResult.ResolveResult.ResolvedFromApi)
                    {
                        planStatus.TranslatedBuildId = buildUrl;
                    }
                }

                JenkinsBuild.QueryStatusResult statusResult = await mJenkinsBuild.GetStatusAsync(buildUrl);

                if (statusResult.IsFinished)
                {
                    // Removal uses the original executionId; if that was already a URL, there is
                    // no entry and Remove does nothing.
                    await RemoveBuildUrlForQueuedItem(executionId);
                }

                planStatus.IsFinished = statusResult.IsFinished;
                planStatus.Succeeded = statusResult.IsSuccessful;

                return planStatus;
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Checks the cache first and then asks Jenkins. NotFound from Jenkins is final. An empty
        /// URL means the item exists but has no build yet, so it is reported as MustRetry and not
        /// cached. Any exception is logged and also mapped to MustRetry, so a failed lookup never
        /// escapes to GetPlanStatus.
        /// </summary>
        private async Task<BuildUrlResolveResult> GetBuildUrlFromQueuedItem(string jobName, string queuedItemId)
        {
            await mSemaphore.WaitAsync();

            try
            {
                string url;

                if (mQueuedItemToBuildUrl.TryGetValue(queuedItemId, out url))
                {
                    return new BuildUrlResolveResult(url, BuildUrlResolveResult.ResolveResult.ResolvedFromCache);
                }

                JenkinsBuild.BuildUrlQueryResult result = await mJenkinsBuild.QueryBuildUrlForQueuedItem(
                    jobName,
                    queuedItemId);

                if (result.Result == JenkinsBuild.BuildUrlQueryResult.QueryResult.NotFound)
                {
                    return new BuildUrlResolveResult(string.Empty, BuildUrlResolveResult.ResolveResult.NotFoundInApi);
                }

                if (string.IsNullOrEmpty(result.Url))
                {
                    return new BuildUrlResolveResult(string.Empty, BuildUrlResolveResult.ResolveResult.MustRetry);
                }

                mQueuedItemToBuildUrl[queuedItemId] = result.Url;

                return new BuildUrlResolveResult(result.Url, BuildUrlResolveResult.ResolveResult.ResolvedFromApi);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error resolving pending mappings: {0}", ex.Message);
                ExceptionLogger.Log(ex);
                return new BuildUrlResolveResult(string.Empty, BuildUrlResolveResult.ResolveResult.MustRetry);
            }
            finally
            {
                mSemaphore.Release();
            }
        }

        private async Task RemoveBuildUrlForQueuedItem(string queuedItemId)
        {
            await mSemaphore.WaitAsync();

            try
            {
                mQueuedItemToBuildUrl.Remove(queuedItemId);
            }
            finally
            {
                mSemaphore.Release();
            }
        }

        /// <summary>
        /// Maps queued item id to build URL; it is read and written only while mSemaphore is held.
        /// </summary>
        private readonly Dictionary<string, string> mQueuedItemToBuildUrl = new Dictionary<string, string>();
        /// <summary>
        /// Initial count 1 makes this an async lock for the cache. GetBuildUrlFromQueuedItem holds
        /// it across the Jenkins query, so resolutions within one plug run one at a time.
        /// </summary>
        private readonly SemaphoreSlim mSemaphore = new SemaphoreSlim(1);

        static readonly ILog mLog = LogManager.GetLogger("jenkinsplug");


        //Implementation
        private JenkinsPlug(
            JenkinsBuild jenkinsBuild,
            DevOpsThrottle plugOperationsDevOpsThrottle)
        {
            mJenkinsBuild = jenkinsBuild;
            mPlugOperationsDevOpsThrottle = plugOperationsDevOpsThrottle;
        }

        readonly JenkinsBuild mJenkinsBuild;
        readonly DevOpsThrottle mPlugOperationsDevOpsThrottle;
        
        class BuildUrlResolveResult
        {
            internal readonly string Url;
            internal readonly ResolveResult Result;

            internal BuildUrlResolveResult(
                string url,
                ResolveResult result)
            {
                Url = url;
                Result = result;
            }

            /// <summary>
            /// MustRetry covers both an item without a build yet and a failed lookup; NotFoundInApi
            /// means Jenkins has no record of the item.
            /// </summary>
            internal enum ResolveResult
            {
                ResolvedFromCache,
                ResolvedFromApi,
                NotFoundInApi,
                MustRetry
            }
        }
    }
}
