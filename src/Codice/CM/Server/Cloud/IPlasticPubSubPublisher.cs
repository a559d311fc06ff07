using System.Collections.Generic;

using Google.Cloud.PubSub.V1;

namespace Codice.CM.Server.Cloud
{
    /// <summary>
    /// Publishes messages to a Pub/Sub topic.
    /// </summary>
    internal interface IPlasticPubSubPublisher
    {
        void Publish(TopicName topicName, List<PubsubMessage> messages);
    }
}
