/*
 * Pushes repository events (code review status changes, new changesets, branch attribute changes,
 * repository renames) to clients registered in TriggersRegistry for that event type. Each
 * notification looks up the subscribers for its event and returns at once when there are none.
 * Otherwise it asks ClientProcessRestarter to keep those clients running, builds a JSON message
 * with Messages and sends it to every subscriber id. The NeedNotify methods let callers skip
 * building event data when nobody listens. The orgId parameters are not used for the lookup, so
 * subscribers are found by event type alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;

namespace Codice.CM.Server.WebSockets
{
    internal class MergebotTriggerWebsocketService : IMergebotTriggerService
    {
        internal MergebotTriggerWebsocketService(
            TriggersRegistry triggersRegistry,
            ClientProcessRestarter clientProcessRestarter,
            PlasticWebSocketServer webSocketServer)
        {
            mTriggersRegistry = triggersRegistry;
            mClientProcessRestarter = clientProcessRestarter;
            mWebSocketServer = webSocketServer;
        }

        async Task IMergebotTriggerService.NotifyCodeReviewStatusChanged(
            uint orgId, string repoName,
            int branchId, string branchName, string branchOwner, string branchComment,
            int reviewId, string reviewTitle, int reviewStatusId)
        {
            // Subscribers are looked up per call, so a client that registers later is included in
            // the next notification.
            List<TriggersRegistry.Trigger> clients =
                    mTriggersRegistry.GetClientsByTriggerType(
                        TriggerEventType.CodeReviewChanged);

            if (clients.Count == 0)
                return;

            // The restart check comes before the send so that a stopped client has a chance to be
            // running when the message goes out; it runs only when there is at least one
            // subscriber.
            mClientProcessRestarter.TryEnsureClientsAreStillRunning(clients);

            // Ids and the review status are turned into text before being put into the message;
            // the status id goes through TranslateCodeReviewStatus.
            string message = Messages.BuildCodeReviewChangedMessage(
                repoName,
                branchId.ToString(), branchName, branchOwner, branchComment,
                reviewId.ToString(), reviewTitle,
                TranslateCodeReviewStatus.Translate(reviewStatusId));

            // Wait() blocks the calling thread until the send finishes, so the returned task is
            // already complete and no reply is awaited.
            mWebSocketServer.SendToAsync(message, GetClientIds(clients)).Wait();

            return;
        }

        async Task IMergebotTriggerService.NotifyNewChangesets(
            uint orgId, string repoName, string branchName)
        {
            List<TriggersRegistry.Trigger> clients =
                    mTriggersRegistry.GetClientsByTriggerType(
                        TriggerEventType.NewChangesets);

            if (clients.Count == 0)
                return;

            mClientProcessRestarter.TryEnsureClientsAreStillRunning(clients);

            string message = Messages.BuildNewChangesetsMessage(repoName, branchName);

            // The message goes to every subscriber of NewChangesets, and the call blocks until the
            // send completes.
            mWebSocketServer.SendToAsync(message, GetClientIds(clients)).Wait();
        }

        async Task IMergebotTriggerService.NotifyBranchAttributeChanged(
            uint orgId, string repoName,
            int branchId, string branchName,
            string attributeName, string attributeValue,
            string branchOwner, string branchComment)
        {
            List<TriggersRegistry.Trigger> clients =
                mTriggersRegistry.GetClientsByTriggerType(
                    TriggerEventType.BranchAttributeChanged);

            if (clients.Count == 0)
                return;

            mClientProcessRestarter.TryEnsureClientsAreStillRunning(clients);

            string message = Messages.BuildBranchAttributeChangedMessage(
                repoName,
                branchId.ToString(), branchName,
                attributeName, attributeValue, branchOwner, branchComment);

            // As in the other notifications, the send is blocking and reaches every subscriber id.
            mWebSocketServer.SendToAsync(
                message, GetClientIds(clients)).Wait();
        }

        async Task IMergebotTriggerService.NotifyRepositoryRenamed(
            uint orgId, string oldName, string newName)
        {
            List<TriggersRegistry.Trigger> clients =
                mTriggersRegistry.GetClientsByTriggerType(
                    TriggerEventType.RepositoryRenamed);

            if (clients.Count == 0)
                return;

            mClientProcessRestarter.TryEnsureClientsAreStillRunning(clients);

            // Only the old and new names are carried; this event has no branch data.
            string message = Messages.BuilRepositoryRenamedMessage(oldName, newName);

            mWebSocketServer.SendToAsync(
                message, GetClientIds(clients)).Wait();
        }

        /// <summary>
        /// Uses the same registry lookup as NotifyBranchAttributeChanged, so true here means that
        /// notification will send rather than return early.
        /// </summary>
        bool IMergebotTriggerService.NeedNotifyBranchAttributeChanged(uint orgId)
        {
            List<TriggersRegistry.Trigger> clients =
                mTriggersRegistry.GetClientsByTriggerType(
                    TriggerEventType.BranchAttributeChanged);

            return clients.Count > 0;
        }

        /// <summary>
        /// Mirrors the early-return check in NotifyCodeReviewStatusChanged.
        /// </summary>
        bool IMergebotTriggerService.NeedNotifyCodeReviewChanged(uint orgId)
        {
            List<TriggersRegistry.Trigger> clients =
                        mTriggersRegistry.GetClientsByTriggerType(
                            TriggerEventType.CodeReviewChanged);

            return clients.Count > 0;
        }

        /// <summary>
        /// Keeps the order of the triggers and preallocates the list to their count, e.g. three
        /// triggers give a list of three ids in the same order.
        /// </summary>
        static List<string> GetClientIds(List<TriggersRegistry.Trigger> clients)
        {
            List<string> result = new List<string>(clients.Count);

            foreach (TriggersRegistry.Trigger client in clients)
                result.Add(client.Id);

            return result;
        }

        readonly TriggersRegistry mTriggersRegistry;
        readonly ClientProcessRestarter mClientProcessRestarter;
        readonly PlasticWebSocketServer mWebSocketServer;
    }
}
