/*
 * Provides issue tracker operations through the TtsPlug library, including creating a release and
 * listing its tasks. It keeps the whole parsed configuration and passes it to each library call.
 * Every operation first waits on the shared semaphore and releases it in a finally block, so the
 * slot is returned even when the call throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using log4net;

using Codice.LogWrapper;
using Codice.CM.Server.Devops;

namespace Codice.CM.Server.Devops
{
    internal class TtsPlug : IIssueTrackerPlug
    {
        internal static TtsPlug Build(
            string configuration,
            SemaphoreSlim plugOperationsThrottle)
        {
            var config = global::TtsPlug.ParseConfig.Parse(configuration);
            return new TtsPlug(config, plugOperationsThrottle);
        }

        private TtsPlug(global::TtsPlug.Config config, SemaphoreSlim plugOperationsThrottle)
        {
            mConfig = config;
            mPlugOperationsThrottle = plugOperationsThrottle;
        }

        async Task<string> IIssueTrackerPlug.GetIssueUrl(
            string projectKey,
            string taskNumber)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // Only the configured url and the task number shape the link; projectKey is not
                // passed on.
                return global::TtsPlug.TtsRetriever.GetTaskPageUrl(mConfig.Url, taskNumber);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task<string> IIssueTrackerPlug.GetIssueFieldValue(
            string projectKey,
            string taskNumber,
            string fieldName)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                return await global::TtsPlug.TtsRetriever.GetIssueFieldValue(taskNumber,
                    fieldName, mConfig);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task IIssueTrackerPlug.SetIssueFieldValue(
            string projectKey,
            string taskNumber,
            string fieldName,
            string newValue)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // The check is case-insensitive: Status or STATUS pass, and any other field
                // throws; the slot taken above is still released by the finally block.
                if (string.Compare(fieldName, "status", true) != 0)
                    throw new Exception("Only the status field can be updated at the moment.");

                await global::TtsPlug.TtsUpdater.UpdateTaskStatus(taskNumber, newValue, mConfig);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task IIssueTrackerPlug.CreateRelease(
            string projectKey,
            string releaseName,
            string releaseComment,
            List<string> taskNumbers)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // The project key is first resolved to a project object, and that object, not the
                // key, goes to BuildRelease.
                var releaseProject = global::TtsPlug.TtsUpdater.GetTtsProject(projectKey);

                await global::TtsPlug.TtsReleaseCreator.BuildRelease(
                    releaseProject,
                    releaseName,
                    releaseComment,
                    taskNumbers,
                    mConfig);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task<List<string>> IIssueTrackerPlug.GetReleaseTasks(
            string projectKey,
            string releaseName)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // The release page comes back as HTML and is parsed into the list of integrated
                // tasks.
                var html =
                    await global::TtsPlug.TtsRetriever.RetrieveIntegratedTasksOnReleasePage(
                        releaseName, mConfig);

                return global::TtsPlug.ReleaseInfoParser.GetIntegratedTasksFromHtml(html);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        private readonly global::TtsPlug.Config mConfig;
        private readonly SemaphoreSlim mPlugOperationsThrottle;
    }
}
