/*
 * Forwards each publish call unchanged to the Google Cloud Pub/Sub publisher client it is given,
 * so callers written against IPlasticPubSubPublisher send real messages.
 */
using System.Collections.Generic;

using Google.Cloud.PubSub.V1;

namespace Codice.CM.Server.Cloud
{
    /// <summary>
    /// The real pub/sub client wrapper used when GCP is configured.
    /// </summary>
    internal class PlasticPubSubPublisher : IPlasticPubSubPublisher
    {
        public PlasticPubSubPublisher(PublisherServiceApiClient publisher)
        {
            mPublisher = publisher;
        }

        void IPlasticPubSubPublisher.Publish(
            TopicName topicName,
            List<PubsubMessage> messages)
        {
            // The whole batch goes to the topic in a single call.
            mPublisher.Publish(topicName, messages);
        }

        readonly PublisherServiceApiClient mPublisher;
    }
}
