/*
 * Exposes issue lookups and updates on an issue tracker through the TracPlug library, using a url,
 * user and password parsed from the configuration text. Each supported operation takes a slot from
 * the shared semaphore and releases it in a finally block. The two release operations are
 * unsupported and throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using log4net;

using Codice.LogWrapper;
using Codice.CM.Server.Devops;
using TracPlug.Api;

namespace Codice.CM.Server.Devops
{
    internal class TracPlug : IIssueTrackerPlug
    {
        private readonly string mUrl;
        private readonly string mUser;
        private readonly string mPwd;
        private readonly SemaphoreSlim mPlugOperationsThrottle;

        internal static TracPlug Build(
            string configuration,
            SemaphoreSlim plugOperationsThrottle)
        {
            var config = global::TracPlug.ParseConfig.Parse(configuration);

            return new TracPlug(
                config.Url,
                config.User,
                config.Password,
                plugOperationsThrottle);
        }

        private TracPlug(
            string url,
            string user,
            string pwd,
            SemaphoreSlim plugOperationsThrottle)
        {
            mUrl = url;
            mUser = user;
            mPwd = pwd;
            mPlugOperationsThrottle = plugOperationsThrottle;
        }

        async Task<string> IIssueTrackerPlug.GetIssueUrl(
            string projectKey,
            string taskNumber)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // The url is built locally from the base url, project and task number, yet it
                // still goes through the throttle like the remote calls.
                return global::TracPlug.Api.TicketHandler.BuildTicketUrl(mUrl, projectKey, taskNumber);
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
                // The library call is synchronous; the semaphore wait is the only awaited step in
                // this method.
                return global::TracPlug.TracClient.GetIssueFieldValue(
                    mUrl, mUser, mPwd,
                    projectKey, taskNumber, fieldName);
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
                global::TracPlug.TracClient.SetIssueFieldValue(
                    mUrl, mUser, mPwd,
                    projectKey, taskNumber, fieldName, newValue);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        Task IIssueTrackerPlug.CreateRelease(
            string projectKey,
            string releaseName,
            string releaseComment,
            List<string> taskNumbers)
        {
            // These methods are not async, so the exception is thrown at call time rather than
            // inside a returned task.
            throw UnsupportedAction("createrelease");
        }

        Task<List<string>> IIssueTrackerPlug.GetReleaseTasks(
            string projectKey,
            string releaseName)
        {
            throw UnsupportedAction("getreleasetasks");
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw and the compiler
        /// accepts the missing return value; e.g. createrelease gives the message "The issue
        /// tracker plug action 'createrelease' is not supported."
        /// </summary>
        private static Exception UnsupportedAction(string type)
        {
            var exception_message =
                string.Format(
                    "The issue tracker plug action '{0}' is not supported.",
                    type);

            return new Exception(exception_message);
        }
    }
}
