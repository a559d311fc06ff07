/*
 * Separates receiving Slack websocket messages from answering them: EnqueueWebSocketMessage queues
 * events_api messages and returns an acknowledgement carrying the envelope id at once. A
 * long-running loop, started by Start, takes messages one at a time and turns message and
 * app_mention events into a reply text via ProcessSlackMessage. It posts that reply to the same
 * channel through SlackApi. The queue is the only state the two sides share; it is guarded by
 * locking on the queue itself and signalled with Monitor.Pulse and Monitor.Wait. Nothing queued is
 * processed until Start has been called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Codice.LogWrapper;
using HalBot.Messages;
using Newtonsoft.Json;

namespace HalBot.Slack
{
    class SlackWebSocketMessageProcessQueue
    {
        internal SlackWebSocketMessageProcessQueue(
            SlackApi slackApi,
            string botUid,
            string botToken,
            BranchesQueueStorage branchesQueue,
            string plasticBranchPrefix)
        {
            mSlackApi = slackApi;
            mBotUid = botUid;
            mBotToken = botToken;
            mMessages = new Queue<WebSocketMessage>();
            mBranchesQueue = branchesQueue;
            mPlasticBranchPrefix = plasticBranchPrefix;
        }

        /// <summary>
        /// StartNew with an async lambda yields a Task&lt;Task&gt;; Unwrap makes the returned task
        /// finish when Run itself ends. LongRunning asks for a dedicated thread, which suits a loop
        /// that blocks in Monitor.Wait and in GetResult.
        /// </summary>
        internal Task Start(CancellationToken ct)
        {
            return Task.Factory.StartNew(
                () => Run(ct),
                TaskCreationOptions.LongRunning).Unwrap();
        }

        /// <summary>
        /// Every message gets an acknowledgement, but only events_api messages are queued; other
        /// types are dropped. Pulse wakes the loop if it is waiting on an empty queue.
        /// </summary>
        internal WebSocketMessageAck EnqueueWebSocketMessage(WebSocketMessage message)
        {
            if (message.Type == "events_api")
            {
                lock (mMessages)
                {
                    mMessages.Enqueue(message);
                    Monitor.Pulse(mMessages);
                }
            }

            return new WebSocketMessageAck { EnvelopeId = message.EnvelopeId };
        }

        /// <summary>
        /// A failure in one message is logged and the loop moves on, so processing only stops when
        /// the token is cancelled.
        /// </summary>
        async Task Run(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    WebSocketMessage message;

                    lock (mMessages)
                    {
                        // Wait releases the lock while waiting; the five-second timeout makes the
                        // loop recheck cancellation even when no messages arrive.
                        if (mMessages.Count == 0)
                            Monitor.Wait(
                                mMessages,
                                TimeSpan.FromSeconds(5));

                        // Still empty means the wait timed out, so the loop goes back and rechecks
                        // the token.
                        if (mMessages.Count == 0)
                            continue;

                        // On cancellation the message is left in the queue rather than dequeued.
                        if (ct.IsCancellationRequested)
                            break;

                        message = mMessages.Dequeue();
                    }

                    // Runs outside the lock, so new messages can be enqueued while a reply is
                    // being built and posted.
                    if (!TryThinkReply(
                            message,
                            mBotUid,
                            mBranchesQueue,
                            mPlasticBranchPrefix,
                            out Reply reply))
                        continue;

                    // Blocks until Slack answers, so replies are posted one at a time in queue
                    // order.
                    PostMessageResponse response =
                        mSlackApi.PostMessage(
                            mBotToken,
                            reply.Channel,
                            reply.Text).GetAwaiter().GetResult();

                    // A failed post is only logged; the message is not retried.
                    if (!response.Ok)
                    {
                        mLog.ErrorFormat(
                            "Error posting to Slack: {0}",
                            response.Error);
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error processing a message from Slack: {0}",
                        ex.Message);
                    mLog.DebugFormat(
                        "Stacktrace:{0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns false with a null reply when the payload is not an event_callback, when its
        /// event is neither a message nor an app_mention, or when the bot sent it.
        /// </summary>
        static bool TryThinkReply(
            WebSocketMessage message,
            string botUid,
            BranchesQueueStorage branchesQueue,
            string plasticBranchPrefix,
            out Reply reply)
        {
            reply = null;

            SlackEvent slackEvent = message.Payload
                .ToObject<SlackEvent>();

            if (slackEvent == null)
            {
                mLog.Error("Could not retrieve an slack event from the payload of the message");
                return false;
            }

            if (slackEvent.Type != "event_callback")
            {
                mLog.ErrorFormat(
                    "I don't know how to handle this Slack event (type: {0}).",
                    slackEvent.Type);
                return false;
            }

            if (TryGetMessageOrMention(
                    slackEvent,
                    out string type,
                    out string channel,
                    out string user,
                    out string text))
            {
                // Skips the bot's own messages; otherwise its posted replies, arriving back as
                // message events, would be answered in turn.
                if (user == botUid)
                    return false;

                string replyText = ProcessSlackMessage.ProcessMessage(
                    user,
                    text,
                    botUid,
                    branchesQueue,
                    plasticBranchPrefix);

                reply = new Reply(
                    channel,
                    replyText);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Chooses between the two handled event subtypes by the event's "type" field; any other
        /// subtype is logged and rejected.
        /// </summary>
        static bool TryGetMessageOrMention(
            SlackEvent slackEvent,
            out string type,
            out string channel,
            out string user,
            out string text)
        {
            type = null;
            channel = null;
            user = null;
            text = null;

            string eventType = slackEvent.Event["type"].ToObject<string>();

            if (eventType == "app_mention")
            {
                SlackEvent.AppMentionEvent appMentionEvent = slackEvent.Event
                    .ToObject<SlackEvent.AppMentionEvent>();

                if (appMentionEvent == null)
                {
                    mLog.ErrorFormat("Could not retrieve an incoming Slack app_mention event.");
                    return false;
                }

                type = eventType;
                channel = appMentionEvent.Channel;
                user = appMentionEvent.User;
                text = appMentionEvent.Text;
                return true;
            }

            if (eventType == "message")
            {
                SlackEvent.MessageEvent evt = slackEvent.Event
                    .ToObject<SlackEvent.MessageEvent>();

                if (evt == null)
                {
                    mLog.ErrorFormat("Could not retrieve an incoming Slack message event.");
                    return false;
                }

                type = eventType;
                channel = evt.Channel;
                user = evt.User;
                text = evt.Text;
                return true;
            }

            mLog.ErrorFormat(
                    "I don't know how to handle this Slack event_callback event (subtype: {0}).",
                    eventType);
            return false;
        }

        readonly SlackApi mSlackApi;
        readonly string mBotUid;
        readonly string mBotToken;
        readonly Queue<WebSocketMessage> mMessages;
        readonly BranchesQueueStorage mBranchesQueue;
        readonly string mPlasticBranchPrefix;

        static readonly ILog mLog = LogManager.GetLogger("HalBot-SlackApp");

        /// <summary>
        /// Pairs the channel to post to with the reply text built for it.
        /// </summary>
        internal class Reply
        {
            internal readonly string Channel;
            internal readonly string Text;

            internal Reply(string channel, string text)
            {
                Channel = channel;
                Text = text;
            }
        }
    }
}
