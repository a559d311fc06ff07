/*
 * Routes continuous-integration calls (start a plan, ask for a plan's status) to a plug chosen by
 * name. ForInstanceWithExternalPlugs first asks PlugInstances for a plug object in this process
 * and calls it directly. Only when there is none does it look up WebSocket client ids registered
 * as ClientType.CIPlug and reuse the static messaging helpers of ForProcess. ForProcess uses only
 * the registry: it asks an optional ClientProcessRestarter to keep the plug alive, sends a JSON
 * request to the first registered client and awaits the reply matched through RequestResponse.
 * Both variants throw PlugNotFoundException when no client is registered under the name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;

namespace Codice.CM.Server.WebSockets
{
    internal class ContinuousIntegrationPlugService
    {
        /// <summary>
        /// Prefers a plug hosted in this process and falls back to plugs connected through the
        /// WebSocket server; it holds no restarter, so remote plugs reached this way get no
        /// liveness check.
        /// </summary>
        internal class ForInstanceWithExternalPlugs : IContinuousIntegrationPlugService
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

            async Task<string> IContinuousIntegrationPlugService.LaunchPlan(
                string ciName,
                string planName,
                string objectSpec,
                string comment,
                Dictionary<string, string> properties)
            {
                // An in-process plug wins even when external clients are registered under the same
                // name, and its result is returned unchanged.
                IContinuousIntegrationPlug instance =
                    mInstancePlugs.GetContinuousIntegrationPlug(ciName);

                if (instance != null)
                {
                    return await instance.LaunchPlan(
                        planName,
                        objectSpec,
                        comment,
                        properties);
                }

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.CIPlug, ciName);

                // This check must come before the call below, because ForProcess.LaunchPlan reads
                // clientIds[0] and would throw an index error on an empty list.
                if (externalPlugClientIds.Count == 0)
                    throw BuildPlugNotFoundException(ciName);

                // Reuses the static helper rather than a ForProcess instance, so no restart is
                // attempted on this path.
                return await ForProcess.LaunchPlan(
                    planName, objectSpec, comment, properties,
                    externalPlugClientIds, mRequestResponse, mWebSocketServer);
            }

            async Task<PlanStatus> IContinuousIntegrationPlugService.GetPlanStatus(
                string ciName, string planName, string executionId)
            {
                IContinuousIntegrationPlug instance =
                    mInstancePlugs.GetContinuousIntegrationPlug(ciName);

                if (instance != null)
                {
                    return await instance.GetPlanStatus(planName, executionId);
                }

                List<string> externalPlugClientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.CIPlug, ciName);

                // Same guard as in LaunchPlan: ForProcess.GetPlanStatus indexes the first client
                // id.
                if (externalPlugClientIds.Count == 0)
                    throw BuildPlugNotFoundException(ciName);

                return await ForProcess.GetPlanStatus(
                    planName, executionId, externalPlugClientIds, mRequestResponse, mWebSocketServer);
            }

            readonly PlugsRegistryPerOrganization.Plugs mExternalPlugs;
            readonly PlugInstances mInstancePlugs;
            readonly RequestResponse mRequestResponse;
            readonly PlasticWebSocketServer mWebSocketServer;
        }

        /// <summary>
        /// Knows only plugs connected as separate clients. The restarter may be null, in which case
        /// liveness checks are skipped.
        /// </summary>
        internal class ForProcess : IContinuousIntegrationPlugService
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

            async Task<string> IContinuousIntegrationPlugService.LaunchPlan(
                string ciName,
                string planName,
                string objectSpec,
                string comment,
                Dictionary<string, string> properties)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.CIPlug, ciName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(ciName);

                // Runs only after the registry check, so an unknown name throws before any restart
                // is tried. The ids used for sending are the ones read before this call.
                TryEnsurePlugIsStillRunning(ciName);

                string lastExecutionId =
                    await LaunchPlan(planName, objectSpec, comment, properties,
                        clientIds, mRequestResponse, mWebSocketServer);

                return lastExecutionId;
            }

            async Task<PlanStatus> IContinuousIntegrationPlugService.GetPlanStatus(
                string ciName, string planName, string executionId)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(
                    ClientType.CIPlug, ciName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(ciName);

                // Same order as in LaunchPlan: check the registry first, then the liveness check,
                // then send.
                TryEnsurePlugIsStillRunning(ciName);

                PlanStatus planStatus =
                    await GetPlanStatus(planName, executionId, clientIds, mRequestResponse, mWebSocketServer);

                return planStatus;
            }

            /// <summary>
            /// Shared by both implementations, and the caller must pass a non-empty clientIds. The
            /// request is registered before the message is built so its id travels in the message
            /// and the reply can be paired with this call. For example, with clients ["a","b"] the
            /// message goes only to "a", and the string result of the request's task is taken as
            /// the reply.
            /// </summary>
            internal static async Task<string> LaunchPlan(
                string planName,
                string objectSpec,
                string comment,
                Dictionary<string, string> properties,
                List<string> clientIds,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildLaunchPlanMessage(
                    request.Id,
                    planName,
                    objectSpec,
                    comment,
                    properties);

                await webSocketServer.SendToAsync(message, clientIds[0]);

                // Take only the first client
                string reply = await request.TaskSource.Task;

                // The reply is checked for an error before the execution id is read from it.
                Messages.CheckError(reply);

                return Messages.GetExecutionIdFromMessage(reply);
            }

            /// <summary>
            /// Same request-and-reply sequence as LaunchPlan, but with a status query message;
            /// clientIds must also be non-empty here.
            /// </summary>
            internal static async Task<PlanStatus> GetPlanStatus(
                string planName,
                string executionId,
                List<string> clientIds,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildGetPlanStatusMessage(
                    request.Id, planName, executionId);

                // Only the first registered client is asked; other clients with the same plug name
                // get nothing.
                await webSocketServer.SendToAsync(message, clientIds[0]);

                // Take only the first client
                string reply = await request.TaskSource.Task;

                Messages.CheckError(reply);

                return Messages.GetPlanStatusFromMessage(reply);
            }

            void TryEnsurePlugIsStillRunning(string ciName)
            {
                // A null restarter means this service was built without restart support, so the
                // check does nothing.
                if (mClientProcessRestarter == null)
                    return;

                mClientProcessRestarter.TryEnsurePlugIsStillRunning(ciName);
            }

            readonly PlugsRegistryPerOrganization.Plugs mPlugs;
            readonly ClientProcessRestarter mClientProcessRestarter;
            readonly RequestResponse mRequestResponse;
            readonly PlasticWebSocketServer mWebSocketServer;
        }

        /// <summary>
        /// Shared by both nested classes; the message includes the plug name so a log shows which
        /// CI plug was missing.
        /// </summary>
        static PlugNotFoundException BuildPlugNotFoundException(string plugName)
        {
            return new PlugNotFoundException(
                string.Format("The ci plug '{0}' is not connected.", plugName));
        }
    }
}
