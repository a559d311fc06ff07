/*
 * Publishes server events as JSON messages to a Google Cloud Pub/Sub topic. EventPublishers holds
 * one process-wide repository publisher, and a lock guards its reads and writes.
 * PubSubEventPublisher.Create checks the topic name and loads credentials from the configured GCP
 * key file, returning null when either step fails. Callers must call Start before Publish, which
 * throws if the client is not built, and call Stop to flush and shut the client down.
 */
using Google.Api.Gax;
using Google.Api.Gax.Grpc;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.PubSub.V1;
using Newtonsoft.Json;
using System;

using Codice.LogWrapper;

namespace Codice.CM.Server.PubSub
{
    public static class EventPublishers
    {
        public static IPubSubEventPublisher GetRepositoryEventPublisher()
        {
            lock (mLock) { return mRepositoryEventPublisher; }
        }

        public static void SetRepositoryEventPublisher(IPubSubEventPublisher publisher)
        {
            lock (mLock) { mRepositoryEventPublisher = publisher; }
        }

        static readonly object mLock = new object();
        static IPubSubEventPublisher mRepositoryEventPublisher;
    }

    public class PubSubEventPublisher : IPubSubEventPublisher
    {
        public static PubSubEventPublisher Create(string topic)
        {
            if (!TryBuildTopicName(topic, out TopicName publisherTopic))
                return null;

            if (!TryBuildCredentials(out GoogleCredential credentials))
                return null;

            return new PubSubEventPublisher(
                credentials,
                publisherTopic,
                ServerConf.Get().GetPubSubPublisherBatchSettings() ?? new PubSubPublisherSettings());
        }

        private static bool TryBuildCredentials(out GoogleCredential credential)
        {
            credential = null;

            string certificatePath = ServerConf.Get().GetGcpKeyFilePath();

            if (string.IsNullOrEmpty(certificatePath))
            {
                mLog.Warn("GCP key file path is not set, cannot create PubSub publisher");
                return false;
            }

            try
            {
                credential = GoogleCredential.FromFile(certificatePath);
                return true;
            }
            catch (Exception ex)
            {
                mLog.Warn($"Error loading GCP key file '{certificatePath}': {ex.Message}", ex);
                return false;
            }
        }

        private static bool TryBuildTopicName(string topicName, out TopicName result)
        {
            result = null;

            if (string.IsNullOrEmpty(topicName))
                return false;

            // With allowUnparsed false, only a full resource name of the form
            // projects/{project}/topics/{topic} is accepted. Anything else is logged and rejected.
            if (TopicName.TryParse(topicName, false, out result))
                return true;

            mLog.WarnFormat("Invalid PubSub topic name: {0}", topicName);
            return false;
        }

        private PubSubEventPublisher(GoogleCredential credential, TopicName topic, PubSubPublisherSettings settings)
        {
            mCredential = credential;
            mTopic = topic;
            mSettings = settings;
        }

        public void Start()
        {
            mLog.DebugFormat("Starting PubSub publisher client for topic {0}", mTopic);

            // A batch is sent once it reaches the message count, the byte size or the delay
            // threshold, whichever comes first.
            mPublisherClient = new PublisherClientBuilder
            {
                TopicName = mTopic,
                Credential = mCredential,
                Settings = new PublisherClient.Settings
                {
                    BatchingSettings = new BatchingSettings(
                        mSettings.BatchMaxLengthMessages,
                        mSettings.BatchMaxLengthBytes,
                        TimeSpan.FromMilliseconds(mSettings.BatchTimeoutMilliseconds))
                },
                ClientCount = mSettings.ClientCount
            }.Build();
        }

        public void Stop()
        {
            if (mPublisherClient == null)
                return;

            mLog.DebugFormat("Shutting down PubSub publisher client for topic {0}", mTopic);

            try
            {
                // Blocks until pending messages are sent or the configured timeout passes. If
                // shutdown throws, the client reference is kept and the error is only logged.
                mPublisherClient.ShutdownAsync(TimeSpan.FromSeconds(mSettings.ShutdownTimeoutSeconds)).GetAwaiter().GetResult();
                mPublisherClient = null;
            }
            catch (Exception ex)
            {
                mLog.Warn($"Error shutting down PubSub publisher client for topic {mTopic}: {ex.Message}", ex);
            }
        }

        public void Publish(object payload)
        {
            if (mPublisherClient == null)
                throw new InvalidOperationException($"Publisher client for topic {mTopic} not started");

            // A null payload is silently dropped, so nothing is serialized or sent.
            if (payload == null)
                return;

            string message = JsonConvert.SerializeObject(payload);

            try
            {
                // The call waits synchronously for the publish to finish. A failure is logged with
                // the message body and is not rethrown to the caller.
                mPublisherClient.PublishAsync(message).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                mLog.Error($"Unable to publish message to topic '{mTopic}': {message} ", ex);
            }
        }

        private GoogleCredential mCredential;
        private TopicName mTopic;
        private PublisherClient mPublisherClient;
        private PubSubPublisherSettings mSettings;
        private static readonly ILog mLog = LogManager.GetLogger("PubSubEventPublisher");
    }
}
