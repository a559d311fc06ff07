/*
 * Adapts a Polarion client to the issue tracker plug interface. Each URL or field request first
 * takes a slot from a shared semaphore, so these calls count against the same concurrency limit as
 * other plugs built with it. Build reads and parses a configuration file, then creates the client.
 * Workitem-not-found and field-not-found results become exceptions with readable messages, and
 * release actions always fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;

using PolarionClient = PolarionPlug.PolarionClient;

namespace Codice.CM.Server.Devops
{
    internal class PolarionPlug : IIssueTrackerPlug
    {
        /// <summary>
        /// The configuration argument is a file path whose whole text is parsed; read or parse
        /// errors propagate to the caller.
        /// </summary>
        internal static PolarionPlug Build(string configuration, SemaphoreSlim plugOperationsThrottle)
        {
            global::PolarionPlug.Config config = global::PolarionPlug.ParseConfig.Parse(
                File.ReadAllText(configuration));

            PolarionClient polarionClient = PolarionClient.Build(config);
            return new PolarionPlug(polarionClient, plugOperationsThrottle);
        }

        private PolarionPlug(PolarionClient polarionClient, SemaphoreSlim plugOperationsThrottle)
        {
            mPolarionClient = polarionClient;
            mPlugOperationsThrottle = plugOperationsThrottle;
        }

        async Task<string> IIssueTrackerPlug.GetIssueUrl(string projectKey, string taskNumber)
        {
            // The wait sits outside the try so that the finally block releases only a slot that
            // was actually acquired.
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // A null URL from the client becomes an exception through the ?? throw, so callers
                // never receive null.
                return await mPolarionClient.GetWorkItemUrl(projectKey, taskNumber)
                    ?? throw new Exception($"Workitem {taskNumber} not found in project {projectKey}.");
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task<string> IIssueTrackerPlug.GetIssueFieldValue(string projectKey, string taskNumber, string fieldName)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                var result = await mPolarionClient.GetWorkItemFieldValue(projectKey, taskNumber, fieldName);

                // Only these two results are failures; any other result returns Value unchanged.
                if (result.Result == PolarionClient.FieldOperationResult.WorkitemNotFound)
                    throw new Exception(WorkItemNotFound(projectKey, taskNumber));

                if (result.Result == PolarionClient.FieldOperationResult.FieldNotFound)
                    throw new Exception(FieldNotFound(projectKey, taskNumber, fieldName));

                return result.Value;
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task IIssueTrackerPlug.SetIssueFieldValue(string projectKey, string taskNumber, string fieldName, string newValue)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                var operation = await mPolarionClient.TryUpdateFieldAsync(projectKey, taskNumber, fieldName, newValue);

                // Any result other than these two counts as success, and the method completes
                // normally.
                if (operation == PolarionClient.FieldOperationResult.WorkitemNotFound)
                    throw new Exception(WorkItemNotFound(projectKey, taskNumber));

                if (operation == PolarionClient.FieldOperationResult.FieldNotFound)
                    throw new Exception(FieldNotFound(projectKey, taskNumber, fieldName));
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        /// <summary>
        /// This method is not async, so the exception is raised at call time rather than stored in
        /// a faulted task.
        /// </summary>
        Task IIssueTrackerPlug.CreateRelease(string projectKey, string releaseName, string releaseComment, List<string> taskNumbers)
        {
            throw UnsupportedAction("CreateRelease");
        }

        Task<List<string>> IIssueTrackerPlug.GetReleaseTasks(string projectKey, string releaseName)
        {
            throw UnsupportedAction("GetReleaseTasks");
        }

        static string WorkItemNotFound(string projectId, string workitemId)
        {
            return $"Workitem {workitemId} not found in project {projectId}.";
        }

        static string FieldNotFound(string projectId, string workitemId, string fieldName)
        {
            return $"Field '{fieldName}' not found in workitem {workitemId}, project {projectId}.";
        }

        /// <summary>
        /// Logs the message at info level and returns the exception instead of throwing it, so
        /// callers write throw UnsupportedAction(...).
        /// </summary>
        static Exception UnsupportedAction(string type)
        {
            var message = string.Format("The issue tracker plug action '{0}' is not supported.", type);
            mLog.Info(message);
            return new Exception(message);
        }

        private readonly PolarionClient mPolarionClient;
        private readonly SemaphoreSlim mPlugOperationsThrottle;

        private static readonly ILog mLog = LogManager.GetLogger("polarionplug");
    }
}
