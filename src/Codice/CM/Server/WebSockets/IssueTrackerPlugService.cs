/*
 * Serves issue-tracker operations for a plug chosen by name: checking that it is connected,
 * getting an issue URL, reading and writing an issue field, creating a release and listing a
 * release's tasks. ForInstanceWithExternalPlugs tries a plug object registered in PlugInstances
 * first. If there is none, it falls back to WebSocket clients registered as
 * ClientType.IssueTrackerPlug and reuses the static helpers of ForProcess. ForProcess uses only
 * that registry and runs an optional restarter check before each remote call. Each helper
 * registers a request with RequestResponse, sends a JSON message through PlasticWebSocketServer
 * and awaits the reply for that request. Most helpers address only the first client id, but
 * setting a field and creating a release are sent to every registered client id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;

namespace Codice.CM.Server.WebSockets
{
    internal class IssueTrackerPlugService
    {
        /// <summary>
        /// Combines in-process plugs with externally connected ones; it has no restarter, so remote
        /// plugs reached through it get no liveness check.
        /// </summary>
        internal class ForInstanceWithExternalPlugs : IIssueTrackerPlugService
        {
            internal ForInstanceWithExternalPlugs(
                PlugInstances instancePlugs,
                PlugsRegistryPerOrganization.Plugs externalPlugs,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                mInstancePlugs = instancePlugs;
                mExternalPlugs = externalPlugs;
                mRequestResponse = requestResponse;
                mWebSocketServer = webSocketServer;
            }

            /// <summary>
            /// Reports true for an in-process plug without consulting the registry; otherwise the
            /// result depends on whether at least one external client is registered under the name.
            /// </summary>
            bool IIssueTrackerPlugService.IsIssueTrackerConnected(string issueTrackerName)
            {
                IIssueTrackerPlug instance =
                    mInstancePlugs.GetIssueTrackerPlug(issueTrackerName);

                if (instance != null)
                    return true;

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                return externalPlugClientIds.Count > 0;
            }

            async Task<string> IIssueTrackerPlugService.GetIssueUrl(
                string issueTrackerName, string projectKey, string taskNumber)
            {
                IIssueTrackerPlug instance =
                    mInstancePlugs.GetIssueTrackerPlug(issueTrackerName);

                // The in-process plug takes priority over any external client with the same name.
                if (instance != null)
                {
                    return await instance.GetIssueUrl(
                        projectKey, taskNumber);
                }

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                // Guards the static helper below, which reads externalPlugClientIds[0] and would
                // throw an index error on an empty list.
                if (externalPlugClientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                return await ForProcess.GetIssueUrl(
                    issueTrackerName, projectKey, taskNumber,
                    externalPlugClientIds, mRequestResponse, mWebSocketServer);
            }

            async Task<string> IIssueTrackerPlugService.GetIssueFieldValue(
                string issueTrackerName,
                string projectKey, string taskNumber, string fieldName)
            {
                IIssueTrackerPlug instance =
                    mInstancePlugs.GetIssueTrackerPlug(issueTrackerName);

                if (instance != null)
                {
                    return await instance.GetIssueFieldValue(
                        projectKey, taskNumber, fieldName);
                }

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                // Same guard as in GetIssueUrl; GetIssueFieldValue also sends to the first client
                // id.
                if (externalPlugClientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                return await ForProcess.GetIssueFieldValue(
                    issueTrackerName, projectKey, taskNumber, fieldName,
                    externalPlugClientIds, mRequestResponse, mWebSocketServer);
            }

            async Task IIssueTrackerPlugService.SetIssueFieldValue(
                string issueTrackerName,
                string projectKey, string taskNumber, string fieldName,
                string newValue)
            {
                IIssueTrackerPlug instance =
                    mInstancePlugs.GetIssueTrackerPlug(issueTrackerName);

                if (instance != null)
                {
                    // The explicit return keeps the call from falling through to the external
                    // lookup after the in-process plug has already handled it.
                    await instance.SetIssueFieldValue(
                        projectKey, taskNumber, fieldName, newValue);
                    return;
                }

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                // SetIssueFieldValue broadcasts to the whole list, so an empty list must be
                // rejected here.
                if (externalPlugClientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                await ForProcess.SetIssueFieldValue(
                    issueTrackerName, projectKey, taskNumber, fieldName, newValue,
                    externalPlugClientIds, mRequestResponse, mWebSocketServer);
            }

            async Task IIssueTrackerPlugService.CreateRelease(
                string issueTrackerName, string projectKey, string releaseName,
                string releaseComment, List<string> taskNumbers)
            {
                IIssueTrackerPlug instance =
                    mInstancePlugs.GetIssueTrackerPlug(issueTrackerName);

                if (instance != null)
                {
                    // Returns right after the in-process call so the release is not also created
                    // through an external client.
                    await instance.CreateRelease(
                        projectKey, releaseName, releaseComment, taskNumbers);
                    return;
                }

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                if (externalPlugClientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                await ForProcess.CreateRelease(
                    issueTrackerName, projectKey, releaseName, releaseComment, taskNumbers,
                    externalPlugClientIds, mRequestResponse, mWebSocketServer);
            }

            async Task<List<string>> IIssueTrackerPlugService.GetReleaseTasks(
                string issueTrackerName, string projectKey, string releaseName)
            {
                IIssueTrackerPlug instance =
                    mInstancePlugs.GetIssueTrackerPlug(issueTrackerName);

                if (instance != null)
                {
                    return await instance.GetReleaseTasks(
                        projectKey, releaseName);
                }

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                // Guards the static helper, which indexes the first client id.
                if (externalPlugClientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                return await ForProcess.GetReleaseTasks(
                    issueTrackerName, projectKey, releaseName,
                    externalPlugClientIds, mRequestResponse, mWebSocketServer);
            }

            readonly PlugsRegistryPerOrganization.Plugs mExternalPlugs;
            readonly PlugInstances mInstancePlugs;
            readonly RequestResponse mRequestResponse;
            readonly PlasticWebSocketServer mWebSocketServer;
        }

        /// <summary>
        /// Handles only plugs connected as separate clients. The restarter may be null, in which
        /// case every liveness check is skipped.
        /// </summary>
        internal class ForProcess : IIssueTrackerPlugService
        {
            internal ForProcess(
                PlugsRegistryPerOrganization.Plugs plugs,
                ClientProcessRestarter clientProcessRestarter,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                mPlugs = plugs;
                mClientProcessRestarter = clientProcessRestarter;
                mRequestResponse = requestResponse;
                mWebSocketServer = webSocketServer;
            }

            /// <summary>
            /// Unlike the other methods, a missing plug gives false here instead of an exception.
            /// </summary>
            bool IIssueTrackerPlugService.IsIssueTrackerConnected(string issueTrackerName)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                if (clientIds.Count == 0)
                    return false;

                // Only a connected name triggers the restart check, so asking about an unknown
                // tracker has no side effect on processes.
                TryEnsurePlugIsStillRunning(issueTrackerName);

                return true;
            }

            async Task<string> IIssueTrackerPlugService.GetIssueUrl(
                string issueTrackerName, string projectKey, string taskNumber)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                // The restart check runs after the lookup, so the ids in clientIds come from
                // before any restart it may cause.
                TryEnsurePlugIsStillRunning(issueTrackerName);

                return await GetIssueUrl(
                    issueTrackerName, projectKey, taskNumber,
                    clientIds, mRequestResponse, mWebSocketServer);
            }

            async Task<string> IIssueTrackerPlugService.GetIssueFieldValue(
                string issueTrackerName, string projectKey,
                string taskNumber, string fieldName)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                // Same order as in the other methods: registry check, then liveness check, then
                // the remote call.
                TryEnsurePlugIsStillRunning(issueTrackerName);

                return await GetIssueFieldValue(
                    issueTrackerName, projectKey, taskNumber, fieldName,
                    clientIds, mRequestResponse, mWebSocketServer);
            }

            async Task IIssueTrackerPlugService.SetIssueFieldValue(
                string issueTrackerName,
                string projectKey, string taskNumber, string fieldName,
                string newValue)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                // Every client in clientIds receives this update, because the static helper sends
                // to the whole list.
                TryEnsurePlugIsStillRunning(issueTrackerName);

                await SetIssueFieldValue(
                    issueTrackerName, projectKey, taskNumber, fieldName, newValue,
                    clientIds, mRequestResponse, mWebSocketServer);
            }

            async Task IIssueTrackerPlugService.CreateRelease(
                string issueTrackerName, string projectKey, string releaseName,
                string releaseComment, List<string> taskNumbers)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                // As with SetIssueFieldValue, the release request goes to every registered client
                // id.
                TryEnsurePlugIsStillRunning(issueTrackerName);

                await CreateRelease(
                    issueTrackerName, projectKey, releaseName, releaseComment, taskNumbers,
                    clientIds, mRequestResponse, mWebSocketServer);
            }

            async Task<List<string>> IIssueTrackerPlugService.GetReleaseTasks(
                string issueTrackerName, string projectKey, string releaseName)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.IssueTrackerPlug, issueTrackerName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(issueTrackerName);

                // Same order as in the other methods: lookup, then restart check, then the
                // request.
                TryEnsurePlugIsStillRunning(issueTrackerName);

                List<string> taskNumbers = await GetReleaseTasks(
                    issueTrackerName, projectKey, releaseName,
                    clientIds, mRequestResponse, mWebSocketServer);

                return taskNumbers;
            }

            /// <summary>
            /// The caller must pass a non-empty clientIds. The issueTrackerName parameter is not
            /// put into the message; only the project key and the task number go into the message.
            /// The request is registered first so its id is embedded in the message and the reply
            /// for it can be awaited.
            /// </summary>
            internal static async Task<string> GetIssueUrl(
                string issueTrackerName,
                string projectKey, string taskNumber,
                List<string> clientIds,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildGetIssueUrlRequestMessage(
                    request.Id, projectKey, taskNumber);

                // Sends only to the first registered client; other clients with the same name are
                // not contacted.
                await webSocketServer.SendToAsync(message, clientIds[0]);

                // Take only the first client
                string reply = await request.TaskSource.Task;

                // The reply is checked for an error before the URL is read from it.
                Messages.CheckError(reply);

                return Messages.GetIssueUrlFromMessage(reply);
            }

            /// <summary>
            /// Builds its message with BuildGetIssueStatusRequestMessage and reads the reply with
            /// GetIssueStatusFromMessage, passing fieldName so any named field can be requested.
            /// </summary>
            internal static async Task<string> GetIssueFieldValue(
                string issueTrackerName, string projectKey, string taskNumber,
                string fieldName,
                List<string> clientIds,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildGetIssueStatusRequestMessage(
                    request.Id, projectKey, taskNumber, fieldName);

                await webSocketServer.SendToAsync(message, clientIds[0]);

                // Take only the first client
                string reply = await request.TaskSource.Task;

                Messages.CheckError(reply);

                // The field value is read only after CheckError has looked at the reply.
                return Messages.GetIssueStatusFromMessage(reply);
            }

            /// <summary>
            /// Sends the update to every id in clientIds, but awaits the task of the one registered
            /// request. For example, with clients ["a","b"] both get the message carrying the same
            /// request id, and only the reply that the task yields is checked.
            /// </summary>
            internal static async Task SetIssueFieldValue(
                string issueTrackerName,
                string projectKey, string taskNumber, string fieldName,
                string newValue,
                List<string> clientIds, RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildSetIssueStatusRequestMessage(
                    request.Id, projectKey, taskNumber, fieldName, newValue);

                // This overload takes the whole list, unlike the clientIds[0] sends in the
                // getters.
                await webSocketServer.SendToAsync(message, clientIds);

                // Take only the first client
                string reply = await request.TaskSource.Task;

                // Nothing is parsed from the reply: it is only checked for an error.
                Messages.CheckError(reply);
            }

            /// <summary>
            /// Same broadcast pattern as SetIssueFieldValue; taskNumbers is passed whole into the
            /// single message rather than sent one by one.
            /// </summary>
            internal static async Task CreateRelease(
                string issueTrackerName, string projectKey,
                string releaseName, string releaseComment,
                List<string> taskNumbers,
                List<string> clientIds, RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildCreateReleaseMessage(
                    request.Id, projectKey, releaseName, releaseComment, taskNumbers);

                await webSocketServer.SendToAsync(message, clientIds);

                // Take only the first client
                string reply = await request.TaskSource.Task;

                // Only an error check is made; the method returns no data from the reply.
                Messages.CheckError(reply);
            }

            /// <summary>
            /// Sends to the first client only and expects a list in the reply.
            /// </summary>
            internal static async Task<List<string>> GetReleaseTasks(
                string issueTrackerName, string projectKey, string releaseName,
                List<string> clientIds, RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildGetReleaseTasksMessage(
                    request.Id, projectKey, releaseName);

                await webSocketServer.SendToAsync(message, clientIds[0]);

                // Take only the first client
                string reply = await request.TaskSource.Task;

                Messages.CheckError(reply);

                // The reply is turned into the list of task numbers only after CheckError has
                // looked at it.
                return Messages.GetReleaseTasksFromMessage(reply);
            }

            void TryEnsurePlugIsStillRunning(string issueTrackerName)
            {
                // A null restarter means restart support is off for this service, so nothing is
                // done.
                if (mClientProcessRestarter == null)
                    return;

                mClientProcessRestarter.TryEnsurePlugIsStillRunning(issueTrackerName);
            }

            readonly PlugsRegistryPerOrganization.Plugs mPlugs;
            readonly ClientProcessRestarter mClientProcessRestarter;
            readonly RequestResponse mRequestResponse;
            readonly PlasticWebSocketServer mWebSocketServer;
        }

        /// <summary>
        /// Same shape as the CI variant, but the message says "issue tracker" so failures from the
        /// two services can be told apart.
        /// </summary>
        static PlugNotFoundException BuildPlugNotFoundException(string plugName)
        {
            return new PlugNotFoundException(
                string.Format("The issue tracker plug '{0}' is not connected.", plugName));
        }
    }
}
